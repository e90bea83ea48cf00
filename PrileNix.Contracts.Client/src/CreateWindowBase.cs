using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Client;

/// <summary>A create window a plugin ships, opened by the shell for each of its actions.</summary>
public sealed record CreateWindowDefinition(string Action, Type ComponentType);

public static class CreateWindowServiceCollectionExtensions
{
    /// <summary>Registers one window type for every action given.</summary>
    public static IServiceCollection AddCreateWindow<TWindow>(this IServiceCollection services, params string[] actions)
        where TWindow : CreateWindowBase
    {
        foreach (var action in actions)
            services.AddSingleton(new CreateWindowDefinition(action, typeof(TWindow)));
        return services;
    }
}

/// <summary>
/// The base of a create window: the shell's host sets Action and OnCreated, calls OpenAsync once
/// the window has rendered, and shows what the window reports through CreatedAsync.
/// </summary>
public abstract class CreateWindowBase : PluginComponentBase
{
    [Parameter] public string Action { get; set; } = "";
    [Parameter] public EventCallback<CreatedRecord> OnCreated { get; set; }

    public Task OpenAsync() => OpenWindowAsync();

    /// <summary>Opens the dialog that Action names.</summary>
    protected abstract Task OpenWindowAsync();

    /// <summary>Reports the saved record: where it opens and its number, if it has one.</summary>
    protected Task CreatedAsync(string url, string? number = null) =>
        OnCreated.InvokeAsync(new CreatedRecord(number, url));

    /// <summary>
    /// Reports the saved record with its number read from the record's API path; when the record
    /// cannot be read, it is reported without a number.
    /// </summary>
    protected async Task CreatedFromAsync(string url, string apiPath, string field)
    {
        string? number = null;
        try
        {
            var record = await Api.GetAsync<JsonElement>(apiPath);
            if (record.ValueKind == JsonValueKind.Object && record.TryGetProperty(field, out var value)
                && value.ValueKind == JsonValueKind.String)
                number = value.GetString();
        }
        catch (ApiException)
        {
        }
        await CreatedAsync(url, number);
    }
}
