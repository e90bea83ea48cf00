namespace PrileNix.Contracts.Api;

/// <summary>A place backups are copied to. The secret never leaves the server; HasSecret says one is stored.</summary>
public sealed record BackupTargetDto(
    Guid Id,
    BackupTargetKind Kind,
    string Name,
    bool Enabled,
    string? Path,
    string? Host,
    int? Port,
    string? UserName,
    bool Tls,
    string? Endpoint,
    string? Region,
    string? Bucket,
    string? AccessKey,
    bool PathStyle,
    bool HasSecret,
    DateTimeOffset? LastSuccessAt,
    DateTimeOffset? LastErrorAt,
    string? LastError);

/// <summary>One backup run and how each target took it.</summary>
public sealed record BackupRunDto(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    BackupRunStatus Status,
    string? StartedBy,
    string? FileName,
    long Size,
    int Databases,
    string? Error,
    IReadOnlyList<BackupRunTargetDto> Targets);

/// <summary>How one target took a run: Error holds the failure, or a note on success.</summary>
public sealed record BackupRunTargetDto(string Name, bool Ok, string? Error);

public sealed class SaveBackupPlanRequest
{
    public bool Enabled { get; set; }
    public string? Time { get; set; }
    public bool IncludeFiles { get; set; }
    public int KeepDaily { get; set; }
    public int KeepWeekly { get; set; }
    /// <summary>A new password; null or empty keeps the stored one.</summary>
    public string? Password { get; set; }
    public bool RemovePassword { get; set; }
}

public sealed class SaveBackupTargetRequest
{
    public BackupTargetKind Kind { get; set; }
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Path { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? UserName { get; set; }
    public bool Tls { get; set; } = true;
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? Bucket { get; set; }
    public string? AccessKey { get; set; }
    public bool PathStyle { get; set; }
    /// <summary>The password or S3 secret key; null keeps the stored one.</summary>
    public string? Secret { get; set; }
}
