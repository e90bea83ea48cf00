using PrileNix.Contracts.Logs;

namespace PrileNix.Infrastructure.Logs;

/// <summary>Narrows the listed entries; a value left <c>null</c> does not filter.</summary>
public sealed record SystemLogFilter(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    SystemLogLevel? MinLevel = null,
    SystemLogKind? Kind = null,
    LogSourceKind? SourceKind = null,
    string? Source = null,
    string? Category = null,
    string? Text = null,
    string? User = null,
    string? Database = null,
    string? RequestId = null);
