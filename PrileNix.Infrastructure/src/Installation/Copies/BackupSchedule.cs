namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// The copy plan (system.backup_plan, a single row): whether copies are
/// made, when, what they hold, their password and how many are kept.
/// </summary>
public sealed class BackupPlan
{
    /// <summary>
    /// The plan is a single row whose Id is always 1.
    /// </summary>
    public const int SingleId = 1;

    public int Id { get; set; } = SingleId;
    public bool Enabled { get; set; }
    /// <summary>
    /// Minutes after midnight: 120 is 02:00.
    /// </summary>
    public int MinuteOfDay { get; set; } = 120;
    public bool IncludeFiles { get; set; } = true;
    public string? Password { get; set; }
    public int KeepDaily { get; set; } = 7;
    public int KeepWeekly { get; set; } = 4;

    /// <summary>The day of the last scheduled run.</summary>
    public DateOnly? LastScheduledOn { get; set; }

    /// <summary>The moment copies were switched on.</summary>
    public DateTimeOffset? EnabledAt { get; set; }
}

/// <summary>Where copies are saved.</summary>
public sealed class BackupTarget
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids sort by creation.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string Name { get; set; } = "";
    public PrileNix.Contracts.Api.BackupTargetKind Kind { get; set; }
    public bool Enabled { get; set; } = true;

    // File system.
    public string? Path { get; set; }

    // SFTP, FTPS.
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? UserName { get; set; }
    public bool Tls { get; set; } = true;

    // S3: a custom endpoint – S3-compatible storage (e.g. Backblaze, Minio).
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? Bucket { get; set; }
    public string? AccessKey { get; set; }
    public bool PathStyle { get; set; }

    /// <summary>The password or S3 secret key of the target.</summary>
    public string? Secret { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSuccessAt { get; set; }
    public DateTimeOffset? LastErrorAt { get; set; }
    public string? LastError { get; set; }
}

/// <summary>One run of a copy.</summary>
public sealed class BackupRun
{
    /// <summary>
    /// Time-ordered, so runs sort by start without an extra key.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public PrileNix.Contracts.Api.BackupRunStatus Status { get; set; }
    public string? StartedBy { get; set; }

    /// <summary>The targets the copy was saved to.</summary>
    public string Targets { get; set; } = "[]";

    public string? FileName { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// The number of databases in the copy.
    /// </summary>
    public int Databases { get; set; }
    public string? Error { get; set; }
}
