using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>
/// A tool a chat assistant may call: its name, what it does, the JSON schema of its arguments, the
/// work, and the permission the user needs. <see cref="Writes"/> marks a tool that changes data;
/// <see cref="Confirmation"/> one that waits for the user's go-ahead.
/// </summary>
public sealed record AgentToolRegistration(
    string Name,
    string Description,
    object Schema,
    Func<AgentToolContext, Task<AgentToolResult>> Execute,
    string? Permission = null,
    bool Writes = false,
    bool Confirmation = false,
    bool ExposesFinancialData = true);

/// <summary>A link the assistant shows with its answer: a title and an application path.</summary>
public sealed record AgentLink(string Title, string Href);

/// <summary>What a tool answers: data for the assistant and links for the user.</summary>
public sealed record AgentToolResult(object Data, IReadOnlyList<AgentLink> Links)
{
    public static AgentToolResult Of(object data, params AgentLink[] links) => new(data, links);
}

/// <summary>The assistant gave a tool arguments it cannot work with; the message goes back to it.</summary>
public sealed class AgentToolInputException(string message) : Exception(message);

/// <summary>One call of a tool: its arguments (a JSON object), the request's services and cancellation.</summary>
public sealed class AgentToolContext(IServiceProvider services, JsonElement arguments, CancellationToken cancellationToken)
{
    public IServiceProvider Services { get; } = services;
    public JsonElement Arguments { get; } = arguments;
    public CancellationToken CancellationToken { get; } = cancellationToken;

    public T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    private JsonElement? Value(string name) =>
        Arguments.ValueKind == JsonValueKind.Object && Arguments.TryGetProperty(name, out var value)
            && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? value : null;

    /// <summary>The text argument, trimmed; null when missing or blank.</summary>
    public string? Text(string name) =>
        Value(name) is { } value && (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()) is { } text
            && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    public string RequiredText(string name) =>
        Text(name) ?? throw new AgentToolInputException($"'{name}' is required.");

    public Guid? Id(string name) =>
        Text(name) is { } text ? Guid.TryParse(text, out var id) ? id : throw new AgentToolInputException($"'{name}' is not a valid id.") : null;

    public Guid RequiredId(string name) =>
        Id(name) ?? throw new AgentToolInputException($"'{name}' is required.");

    public decimal? Number(string name) => Value(name) switch
    {
        null => null,
        { ValueKind: JsonValueKind.Number } value => value.GetDecimal(),
        { ValueKind: JsonValueKind.String } value when decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var number) => number,
        _ => throw new AgentToolInputException($"'{name}' is not a number."),
    };

    /// <summary>The objects of an array argument, each readable like the arguments themselves; empty when missing.</summary>
    public IReadOnlyList<AgentToolContext> Items(string name) => Value(name) switch
    {
        null => [],
        { ValueKind: JsonValueKind.Array } value => value.EnumerateArray().Select(i => new AgentToolContext(Services, i, CancellationToken)).ToList(),
        _ => throw new AgentToolInputException($"'{name}' must be a list."),
    };
}

public static class AgentToolServiceCollectionExtensions
{
    /// <summary>Registers a tool of the chat assistant.</summary>
    public static IServiceCollection AddAgentTool(this IServiceCollection services, string name, string description,
        object schema, Func<AgentToolContext, Task<AgentToolResult>> execute, string? permission = null,
        bool writes = false, bool confirmation = false, bool exposesFinancialData = true) =>
        services.AddSingleton(new AgentToolRegistration(name, description, schema, execute, permission, writes, confirmation, exposesFinancialData));

    /// <summary>The JSON schema of an object with these <paramref name="properties"/>, of which <paramref name="required"/> must be given.</summary>
    public static object Schema(object properties, params string[] required) =>
        new { type = "object", properties, required };
}
