using PrileNix.Contracts.Localization;

namespace PrileNix.Contracts.Logs;

/// <summary>
/// A single system log entry as the logs view shows it. <c>Source</c> is the writer's
/// name, or the connector id for an integration entry — together with
/// <see cref="SourceKind"/> it is what the "by source" filter groups on, so one integration
/// that logs under both <c>Integration</c> and <c>Http</c> shows up as separate sources.
/// </summary>
public sealed record SystemLogEntryDto(
    long Id,
    DateTimeOffset At,
    SystemLogLevel Level,
    SystemLogKind Kind,
    LogSourceKind SourceKind,
    string Source,
    string Category,
    string Message,
    string? MessageKey,
    IReadOnlyList<string>? Arguments,
    Guid? UserId,
    string? UserName,
    string? Database,
    string? RequestId,
    string? Link)
{
    /// <summary>
    /// Set in an object initializer rather than the positional constructor, and may be null. As a
    /// record member it still counts toward value equality, so two entries that match in every
    /// positional field but differ here are not equal.
    /// </summary>
    public string? Exception { get; init; }
    /// <summary>
    /// Also init-only and outside the constructor, so a with-expression copies it across unless the
    /// copy sets it again. It is held as one string, not as a dictionary, so whatever shape the
    /// text has is left to the code that writes and reads it.
    /// </summary>
    public string? Properties { get; init; }

    /// <summary>The service path the entry was written under or about — the HTTP request path for an <see cref="LogSourceKind.Http"/> entry.</summary>
    public string? Path { get; init; }

    /// <summary>The job run the entry was written under or about, when there is one.</summary>
    public Guid? JobRunId { get; init; }

    /// <summary>The IP address the request came from, for an http / audit entry.</summary>
    public string? ClientAddress { get; init; }

    /// <summary>How many consecutive identical errors this entry stands for.</summary>
    public int Repeated { get; init; }
}

/// <summary>A page of <see cref="SystemLogEntryDto"/> — newest first — with the total matching the filter.</summary>
public sealed record SystemLogPageDto(IReadOnlyList<SystemLogEntryDto> Items, int Total);

/// <summary>One row of the logs view's "by source" filter — a writer, or a connector id.</summary>
public sealed record SystemLogSourceDto(LogSourceKind Kind, string Source);

/// <summary>
/// The system-log settings the config panel edits — what gets written (the level, per source
/// and for audit) and how long each level is kept.
/// </summary>
public sealed class SystemLogSettingsDto
{
    /// <summary>The level below which a write is dropped (audit entries are unaffected).</summary>
    public SystemLogLevel MinimumLevel { get; set; } = SystemLogLevel.Information;

    /// <summary>Overrides of <see cref="MinimumLevel"/> for one source, keyed by the source's name (<see cref="LogSourceNames"/>).</summary>
    public Dictionary<string, SystemLogLevel> SourceLevels { get; set; } = new();

    /// <summary>How long errors are kept, in days.</summary>
    public int ErrorDays { get; set; } = 180;

    /// <summary>How long warnings are kept, in days.</summary>
    public int WarningDays { get; set; } = 90;

    /// <summary>How long informational entries are kept, in days.</summary>
    public int InformationDays { get; set; } = 30;

    /// <summary>How long debug and trace entries are kept, in days.</summary>
    public int DebugDays { get; set; } = 3;

    /// <summary>How long audit entries are kept, in days — audit is a record, so this is the longest.</summary>
    public int AuditDays { get; set; } = 365;
}

/// <summary>A log file the config panel's file view lists — size and last-write time.</summary>
public sealed record LogFileDto(string Name, long Size, DateTimeOffset ModifiedAt);

/// <summary>The tail of a log file the config panel's file view reads.</summary>
public sealed record LogFileTailDto(string Name, long Size, IReadOnlyList<string> Lines, bool Truncated);
