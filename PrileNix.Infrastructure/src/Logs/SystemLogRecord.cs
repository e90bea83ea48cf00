using PrileNix.Contracts.Logs;

namespace PrileNix.Infrastructure.Logs;

/// <summary>An entry as it stands in the database.</summary>
public sealed class SystemLogRecord
{
    public long Id { get; set; }
    public DateTimeOffset At { get; set; }
    public SystemLogLevel Level { get; set; }
    public SystemLogKind Kind { get; set; }
    public LogSourceKind SourceKind { get; set; }
    /// <summary>
    /// A record starts as "core" until the service sets its source.
    /// </summary>
    public string Source { get; set; } = "core";
    public string Category { get; set; } = "";
    public string? Template { get; set; }
    /// <summary>The text with the arguments.</summary>
    public string Message { get; set; } = "";
    /// <summary>The message key; kept beside the text.</summary>
    public string? MessageKey { get; set; }
    /// <summary>
    /// A JSON array of the masked argument texts, capped at 2000 characters. It stays null when
    /// there are no arguments.
    /// </summary>
    public string? Arguments { get; set; }
    /// <summary>
    /// The exception text, capped at 16000 characters.
    /// </summary>
    public string? Exception { get; set; }
    /// <summary>The added properties as JSON, with secrets masked.</summary>
    public string? Properties { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    /// <summary>
    /// The database scope active when the entry was written, capped at 32 characters.
    /// </summary>
    public string? Database { get; set; }
    public string? RequestId { get; set; }
    public string? Path { get; set; }
    public Guid? JobRunId { get; set; }
    public string? ClientAddress { get; set; }
    public string? Link { get; set; }
    public int Repeated { get; set; }
}
