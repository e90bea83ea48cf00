/*
 * Reads and writes backup archives: a zip that holds a manifest.json entry, database entries and,
 * going by the folder constants, files/, keys/ and databases/ prefixes. OpenAsync checks whether
 * the file is encrypted, decrypts it to a temporary file that is deleted on close if needed, and
 * returns a read-mode ZipArchive that now owns the stream, so the caller must dispose it.
 * ReadManifestAsync then rejects any manifest whose Format is not 1. ExtractAsync writes a
 * database entry to disk and compares it with the size and SHA-256 that AddAsync computed when the
 * archive was written. Bad data is reported as DomainException codes, chiefly "backup_damaged".
 */
using System.IO.Compression;

using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// The Json options use web defaults, so properties are written in camelCase and read
/// case-insensitively; WriteIndented only affects writing.
/// </summary>
public sealed record BackupManifest (int Format, string AppVersion, Guid InstallationId, DateTimeOffset CreatedAt, IReadOnlyList<BackupDatabase> Databases, bool FilesIncluded, int Files, int Keys)
{
    public const int CurrentFormat = 1;

    public const string EntryName = "manifest.json";

    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
public sealed record BackupDatabase (string Key, string Name, string Server, string DatabaseName, string Entry, long Size, string Sha256)
{
    public const string SystemKey = "_system";

    /// <summary>
    /// Ordinal equality, so only the exact key "_system" marks the system database.
    /// </summary>
    public bool IsSystem => Key == SystemKey;
}
public static class BackupArchive
{
    public const string PlainExtension = ".zip";

    public const string EncryptedExtension = ".tfcbackup";

    public const string FilesFolder = "files/";

    public const string KeysFolder = "keys/";

    public const string DatabasesFolder = "databases/";

    public static async Task<ZipArchive> OpenAsync(string file, string? password, string workFolder, CancellationToken cancellationToken)
    {
        // Для незашифрованного архива тот же FileStream идёт в дальнейшее чтение.
        FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        try
        {
            // On the unencrypted path the stream is handed to the ZipArchive, and disposing the
            // archive closes it.
            if (!await BackupEncryption.IsEncryptedAsync(source, cancellationToken))
            {
                return Zip(source);
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new DomainException("backup_password_required");
            }
            Directory.CreateDirectory(workFolder);
            FileStream plain = new(Path.Combine(workFolder, "archive-" + Guid.NewGuid().ToString("N") + ".tmp"),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                    1 << 20, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            try
            {
                await BackupEncryption.DecryptAsync(source, plain, password, cancellationToken);
                // Decryption leaves the position at the end of the written data, and ZipArchive
                // has to read the file from its start.
                plain.Position = 0;
                return Zip(plain);
            }
            catch
            {
                // Расшифрованный архив на диске не остаётся - временный файл удаляется при закрытии.
                await plain.DisposeAsync();
                throw;
            }
            finally
            {
                // The encrypted source is only needed for decryption, so it is closed whether or
                // not decryption succeeds; on success the archive keeps only the temporary stream.
                await source.DisposeAsync();
            }
        }
        catch
        {
            await source.DisposeAsync();
            throw;
        }
    }
    private static ZipArchive Zip(Stream stream)
    {
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            // A corrupt or truncated zip directory becomes a domain error instead of a raw
            // InvalidDataException.
            throw new DomainException("backup_damaged");
        }
    }
    public static async Task<BackupManifest> ReadManifestAsync(ZipArchive archive, CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.GetEntry(BackupManifest.EntryName)
                ?? throw new DomainException("backup_damaged");
        await using Stream stream = entry.Open();
        BackupManifest? manifest;
        try
        {
            manifest = await System.Text.Json.JsonSerializer.DeserializeAsync<BackupManifest>(stream, BackupManifest.Json, cancellationToken);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new DomainException("backup_damaged");
        }
        // Незнакомый формат - программа не знает его смысла, восстанавливать из архива нельзя.
        return (manifest is null || manifest.Format != BackupManifest.CurrentFormat)
                ? throw new DomainException("backup_format_unknown")
                : manifest;
    }
    /// <summary>
    /// Size and hash are taken over the uncompressed source bytes in 1 MiB chunks, which is exactly
    /// what ExtractAsync recomputes from the extracted file; an empty file gives size 0.
    /// </summary>
    public static async Task<(long Size, string Sha256)> AddAsync(this ZipArchive archive, string entryName, string file, CompressionLevel level, CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, level);
        await using FileStream input = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        await using Stream output = entry.Open();
        using System.Security.Cryptography.IncrementalHash hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1 << 20];
        long size = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            size += read;
        }
        return (size, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }
    public static async Task ExtractAsync(ZipArchive archive, BackupDatabase database, string file, CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.GetEntry(database.Entry)
                ?? throw new DomainException("backup_damaged");
        await using Stream input = entry.Open();
        await using (FileStream output = File.Create(file))
        {
            try
            {
                await input.CopyToAsync(output, cancellationToken);
            }
            catch (InvalidDataException)
            {
                throw new DomainException("backup_damaged");
            }
        }
        // Записанное сверяется с манифестом по длине и SHA256 - так повреждение обнаруживается до восстановления базы.
        await using FileStream written = File.OpenRead(file);
        // The length is checked first, so a size mismatch fails without hashing the whole file.
        bool damaged = written.Length != database.Size
                || !string.Equals(Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(written, cancellationToken)),
                        database.Sha256, StringComparison.Ordinal);
        if (damaged)
        {
            throw new DomainException("backup_damaged");
        }
    }
    /// <summary>
    /// Returns null for entries outside the folder, for directory entries ending in '/', including
    /// the folder entry itself, and for paths that leave root.
    /// </summary>
    public static string? TargetOf(string root, string folder, string entryName)
    {
        if (!entryName.StartsWith(folder, StringComparison.Ordinal) || entryName.EndsWith('/'))
        {
            return null;
        }
        string rootFull = Path.GetFullPath(root);
        string target = Path.GetFullPath(Path.Combine(rootFull, entryName[folder.Length..]));
        // Adding the separator keeps a sibling such as "/r2" from passing for root "/r"; for
        // example "files/a/b.txt" maps to "/r/a/b.txt", while "files/../x" resolves to "/x" and
        // gives null.
        return target.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                ? target
                : null;
    }
}
