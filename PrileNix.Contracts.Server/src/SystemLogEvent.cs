using PrileNix.Contracts.Logs;

namespace PrileNix.Contracts.Server;

/// <summary>
/// One entry of the system log: a translation key and its arguments, under a category such as
/// <c>sales.orders</c>. The user, request and database are added by the log itself.
/// </summary>
public sealed record SystemLogEvent(SystemLogLevel Level, string Category, string MessageKey, params object?[] Arguments)
{
    /// <summary>Events of the error log by default; the log filters them by level.</summary>
    public SystemLogKind Kind { get; init; } = SystemLogKind.ErrorLog;

    public Exception? Exception { get; init; }

    /// <summary>Set when the entry speaks for someone other than the signed-in user.</summary>
    public string? UserName { get; init; }

    /// <summary>Application path of what the entry is about.</summary>
    public string? Link { get; init; }

    /// <summary>Extra values stored with the entry.</summary>
    public IReadOnlyDictionary<string, object?>? Properties { get; init; }

    /// <summary>An audit entry: who changed what; never filtered out.</summary>
    public static SystemLogEvent Audit(string category, string messageKey, params object?[] arguments) =>
        new(SystemLogLevel.Information, category, messageKey, arguments) { Kind = SystemLogKind.Audit };
}
