/*
 * Stores files on disk under content-addressed names: the SHA-256 hex of the bytes plus the
 * extension. Files are split into public and private trees, each sharded by the first two
 * characters of the name. Public files always live under the configured root. Private files live
 * under a root chosen per database from DatabaseScope.Current. Static helpers copy or delete one
 * database's private tree by key.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Files;

// Multi-database: every database keeps its own private files. The default keeps the
// configured root untouched; any other key shelters them under a
// dedicated `db-<key>` subdirectory. Deleting that directory is the whole file
// cleanup.
public sealed class DiskFileStore(IOptions<FileStoreOptions> options, DatabaseCatalog? databases = null) : IFileStore
{
    /// <summary>
    /// The binary extension is accepted only for non-public files.
    /// </summary>
    public const string Binary = "bin";

    private static readonly HashSet<string> Extensions = new()
    { "webp", "png", "jpg", "pdf", Binary };

    public async Task<string> SaveAsync(ReadOnlyMemory<byte> content, string extension, FileVisibility visibility, CancellationToken cancellationToken = default)
    {
        extension = extension.TrimStart('.').ToLowerInvariant();
        // This rejects unlisted extensions, empty content, and binary files marked public.
        if (!Extensions.Contains(extension) || content.Length == 0 || (extension == Binary && visibility == FileVisibility.Public))
            throw new DomainException("file_invalid");
        // The name is 64 lowercase hex characters plus the extension, such as "3fa2….webp". Equal
        // content always gets the same name, which deduplicates it.
        var name = Convert.ToHexStringLower(SHA256.HashData(content.Span)) + "." + extension;
        var path = PathOf(name, visibility);
        // An existing file with this name already holds the same bytes, so nothing is written.
        if (File.Exists(path))
            return name;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temporary file and then moving it means readers never see a
        // partial file. Concurrent saves of the same content each use their own temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, content.ToArray(), cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is left behind only if the write or move failed, and it is
            // removed here. After a successful move it no longer exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
        return name;
    }

    public Task<Stream?> OpenAsync(string name, FileVisibility visibility, CancellationToken cancellationToken = default)
    {
        // Names that fail this check return null before any path is built from them.
        if (!PublicFiles.IsName(name))
            return Task.FromResult<Stream?>(null);
        var path = PathOf(name, visibility);
        return Task.FromResult<Stream?>(File.Exists(path)
            ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true)
            : null);
    }

    /// <summary>
    /// For example, a private "ab34….png" under database key "x" (not the default) resolves to
    /// root/db-x/private/ab/ab34….png.
    /// </summary>
    private string PathOf(string name, FileVisibility visibility)
        => Path.Combine(visibility != FileVisibility.Public ? PrivateRoot() : options.Value.Root, visibility != FileVisibility.Public ? "private" : "public", name[..2], name);

    // Private attachments follow the current database; public files never move.
    private string PrivateRoot()
    {
        var key = DatabaseScope.Current;
        // Without a catalog or an active scope, private files use the configured root, the same as
        // the default database.
        return databases is null || key is null ? options.Value.Root : PrivateRootOf(options.Value.Root, key, databases.Default.Key);
    }

    public static string PrivateRootOf(string root, string key, string defaultKey)
        => key == defaultKey ? root : Path.Combine(root, "db-" + key);

    // The default database is never on the target side.
    public static async Task CopyPrivateAsync(string root, string sourceKey, string targetKey, string defaultKey, CancellationToken cancellationToken)
    {
        if (targetKey == defaultKey)
            throw new InvalidOperationException("The files of the default database are never replaced.");
        // The whole target database directory is removed first, so afterwards it holds exactly the
        // source's private files.
        DeletePrivate(root, targetKey, defaultKey);
        var source = new DirectoryInfo(Path.Combine(PrivateRootOf(root, sourceKey, defaultKey), "private"));
        // If the source has no private files, the target is left empty.
        if (!source.Exists)
            return;
        var target = Path.Combine(PrivateRootOf(root, targetKey, defaultKey), "private");
        foreach (var file in source.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The relative path keeps the two-character shard directory, for example ab/ab34….pdf.
            var destination = Path.Combine(target, Path.GetRelativePath(source.FullName, file.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var input = file.OpenRead();
            await using var output = File.Create(destination);
            await input.CopyToAsync(output, cancellationToken);
        }
    }

    // Dropping a database removes its whole directory; a missing one or the default
    // one is a no-op.
    public static void DeletePrivate(string root, string key, string defaultKey)
    {
        if (key == defaultKey)
            return;
        var path = PrivateRootOf(root, key, defaultKey);
        // A recursive delete removes the database's private files and everything else under its
        // db- directory.
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }
}
