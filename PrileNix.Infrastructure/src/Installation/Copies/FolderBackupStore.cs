/*
 * Keeps backups as plain files in one folder. An upload copies the source into a ".part" file,
 * flushes it to disk and then renames it, so the final name only appears once the copy is
 * complete. Size, list and delete work directly on files under the folder, and the list returns
 * bare file names that match a prefix.
 */
namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Keeps the backups in a folder — a network share, an attached disk.
/// </summary>
public sealed class FolderBackupStore : IBackupStore
{
    private const int Buffer = 1024 * 1024;

    private readonly string folder;

    public FolderBackupStore(string folder)
    {
        this.folder = folder;
    }

    /// <inheritdoc />
    public async Task UploadAsync(string name, string file, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);

        var part = Path.Combine(folder, name + ".part");

        try
        {
            await using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, Buffer, true))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, Buffer, true))
            {
                await input.CopyToAsync(output, Buffer, cancellationToken);

                // Writes the data through to the disk before the rename makes the file visible
                // under its final name.
                output.Flush(true);
            }

            // Not complete until it has the final name
            File.Move(part, Path.Combine(folder, name), true);
        }
        finally
        {
            // This also runs after a successful move, when the part file is already gone. After a
            // failed or cancelled copy, it removes the partial file.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <inheritdoc />
    public Task<long?> SizeAsync(string name, CancellationToken cancellationToken)
    {
        var info = new FileInfo(Path.Combine(folder, name));

        return Task.FromResult<long?>(info.Exists ? info.Length : null);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListAsync(string prefix, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(Directory.Exists(folder)
            ? Directory.GetFiles(folder, prefix + "*").Select(f => Path.GetFileName(f)).ToList()
            : new List<string>());

    /// <inheritdoc />
    public Task DeleteAsync(string name, CancellationToken cancellationToken)
    {
        File.Delete(Path.Combine(folder, name));

        return Task.CompletedTask;
    }
}
