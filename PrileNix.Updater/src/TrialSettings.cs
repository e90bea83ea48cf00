namespace PrileNix.Updater;

/// <summary>
/// What a trial runs with — its version, when it started and when it expires,
/// its system database and connection, its ports and public address, its paths
/// and its token key.
/// </summary>
public sealed record TrialSettings(
    string Version,
    DateTimeOffset StartedAt,
    DateTimeOffset ExpiresAt,
    string SystemDatabase,
    string SystemConnection,
    int Port,
    int InternalPort,
    string PublicUrl,
    string KeysPath,
    string FilesRoot,
    string LogsPath,
    string TokenKey);
