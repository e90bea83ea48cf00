namespace PrileNix.Contracts.Api;

/// <summary>The rolling backup of one database — everything needed to put it back, when.
/// <paramref name="FileExists"/> says whether the dump is still on disk, because the index outlives
/// rotated-out files.</summary>
public sealed record DatabaseBackupDto(Guid Id, string DatabaseKey, string DatabaseTitle,
                                       string ServerDatabase, string Reason, string FileName,
                                       long Size, DateTimeOffset CreatedAt, string CreatedBy, bool FileExists);

/// <summary>What the Backup/Restore tab needs to show and enable buttons with.</summary>
public sealed record DatabaseBackupStatusDto(string Folder, bool CanBackUp, string ToolVersion);
