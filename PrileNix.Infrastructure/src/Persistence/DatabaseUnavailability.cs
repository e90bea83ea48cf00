namespace PrileNix.Infrastructure.Persistence;

/// <summary>Why a database cannot be worked against at the moment.</summary>
public enum DatabaseUnavailability
{
    Migrating,

    /// <summary>
    /// Unlike the other values, this one names a failure rather than work in progress.
    /// </summary>
    MigrationFailed,

    Restoring,

    Moving
}
