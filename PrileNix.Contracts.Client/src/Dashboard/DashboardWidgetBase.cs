using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Settings;

namespace PrileNix.Contracts.Client;

/// <summary>A dashboard widget a plugin ships, found by the widget key the server lists.</summary>
public sealed record DashboardWidgetComponentDefinition(string Key, Type ComponentType);

public static class DashboardWidgetServiceCollectionExtensions
{
    public static IServiceCollection AddDashboardWidgetComponent<TWidget>(this IServiceCollection services, string key)
        where TWidget : DashboardWidgetBase
        => services.AddSingleton(new DashboardWidgetComponentDefinition(key, typeof(TWidget)));
}

/// <summary>
/// The base of a dashboard widget: DashboardGrid passes the panel's Settings and a
/// RefreshVersion; the widget loads on first show, when its settings change and whenever the
/// version changes. An ApiException while loading becomes Error.
/// </summary>
public abstract class DashboardWidgetBase : PluginComponentBase
{
    [Parameter] public Dictionary<string, string> Settings { get; set; } = new();
    [Parameter] public int RefreshVersion { get; set; }

    protected bool Loading { get; private set; } = true;
    protected string? Error { get; private set; }

    private Dictionary<string, string>? _loadedSettings;
    private int _loadedVersion;

    protected abstract Task LoadAsync();

    protected override async Task OnParametersSetAsync()
    {
        if (_loadedSettings is not null && ReferenceEquals(_loadedSettings, Settings) && _loadedVersion == RefreshVersion)
            return;
        _loadedSettings = Settings;
        _loadedVersion = RefreshVersion;
        Loading = true;
        Error = null;
        try
        {
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>The setting's text, or null when it is missing or blank.</summary>
    protected string? Text(string key) =>
        Settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    protected int Number(string key, int fallback) =>
        int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    protected bool Flag(string key, bool fallback) =>
        bool.TryParse(Text(key), out var value) ? value : fallback;

    protected Guid? Id(string key) =>
        Guid.TryParse(Text(key), out var value) ? value : null;

    /// <summary>An enum setting by value name, case ignored.</summary>
    protected TEnum Choice<TEnum>(string key, TEnum fallback) where TEnum : struct, Enum =>
        Enum.TryParse(Text(key), true, out TEnum value) ? value : fallback;

    /// <summary>A period rule or an explicit range as <see cref="Periods.TryParse"/> reads it.</summary>
    protected string Period(string key, string fallback) =>
        Periods.TryParse(Text(key), out var period) ? period : fallback;

    /// <summary>A date range in the current culture's short date form.</summary>
    public static string Range(DateOnly from, DateOnly to) =>
        from == to ? from.ToString("d") : $"{from:d} – {to:d}";
}
