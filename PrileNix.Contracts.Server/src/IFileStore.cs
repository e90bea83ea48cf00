namespace PrileNix.Contracts.Server;

/// <summary>Who may read a stored file: only the application, or anyone with its name.</summary>
public enum FileVisibility
{
    Private,
    Public,
}

/// <summary>Content-addressed file storage: a file's name is the hash of its bytes plus its extension.</summary>
public interface IFileStore
{
    /// <summary>Stores the bytes and returns the file's name; saving the same bytes again gives the same name.</summary>
    Task<string> SaveAsync(ReadOnlyMemory<byte> content, string extension, FileVisibility visibility = FileVisibility.Private, CancellationToken cancellationToken = default);

    /// <summary>The stored file, or null when there is none by that name.</summary>
    Task<Stream?> OpenAsync(string name, FileVisibility visibility = FileVisibility.Private, CancellationToken cancellationToken = default);
}

/// <summary>Stores an uploaded picture in the sizes the pages show.</summary>
public interface IImageStore
{
    Task<StoredImage> SaveAsync(ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);
}
