namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// A bucket that backups are uploaded to, measured in, listed from and deleted from.
/// </summary>
public interface IBackupStore
{
    /// <summary>Uploads one file as the named object.</summary>
    Task UploadAsync(string name, string file, CancellationToken cancellationToken);

    /// <summary>The object's size in bytes, or null when it is not there.</summary>
    Task<long?> SizeAsync(string name, CancellationToken cancellationToken);

    /// <summary>Every object under the prefix.</summary>
    Task<IReadOnlyList<string>> ListAsync(string prefix, CancellationToken cancellationToken);

    /// <summary>Deletes one object.</summary>
    Task DeleteAsync(string name, CancellationToken cancellationToken);
}

/// <summary>Opens a bucket from its target settings.</summary>
public interface IBackupStoreFactory
{
    /// <summary>
    /// Settings are passed on every call, so one factory can open stores for different targets.
    /// </summary>
    IBackupStore Create(BackupTargetOptions options);
}
