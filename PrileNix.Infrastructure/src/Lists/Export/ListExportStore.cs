using System.Text.Json;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Files;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// Where a finished export lives between the request that streamed it and the button
/// that brings it back: an "exports" folder per user under the file store's root, kept for a day.
///
/// <para>The writer is handed the destination stream and pushes the sheet through as it is built.
/// The file is written under a name of its own and moved into place once it is complete, so a failed
/// run leaves nothing behind that a button could open — and <see cref="Purge"/> clears the
/// half-written files a crashed process leaves next to them.</para>
/// </summary>
public sealed class ListExportStore(IOptions<FileStoreOptions> options, TimeProvider clock, DatabaseCatalog? databases = null)
{
    private const string Content = ".bin";
    private const string Description = ".json";
    private const string Temporary = ".tmp";

    /// <param name="write">Streams the sheet into the file.
    /// Returns the number of rows that made it in.</param>
    public async Task<ListExportFileDto> SaveAsync(Guid userId, string listKey, string title, ListExportFormat format, string fileName, Func<Stream, Task<long>> write, CancellationToken cancellationToken)
    {
        var folder = FolderOf(userId);

        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);

        // Version 7 ids sort by creation time, which gives ListAsync its tiebreak.
        var id = Guid.CreateVersion7();
        var path = Path.Combine(folder, id.ToString("N"));
        var temporary = path + Temporary;

        try
        {
            long rows;

            // CreateNew fails rather than overwriting, and FileShare.None keeps readers out while
            // the sheet is written.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, true))
            {
                // The stream is closed before the length is read and the file is moved.
                rows = await write(stream);
            }

            var now = clock.GetUtcNow();
            var file = new ListExportFileDto(id, listKey, title, format, fileName, rows, new FileInfo(temporary).Length, now, now.AddHours(24));

            // The content moves into place before its description exists. Lists only read
            // descriptions, so the file cannot appear until both are present.
            File.Move(temporary, path + Content);
            await File.WriteAllTextAsync(path + Description, JsonSerializer.Serialize(file, ApiJson.Options), cancellationToken);

            // Keeps the twenty newest unexpired files, counting this one. Expired ones are left
            // for Purge.
            foreach (var stale in (await ListAsync(userId, cancellationToken)).Skip(20))
            {
                Delete(userId, stale.Id);
            }

            return file;
        }
        catch
        {
            // This catches a failure after the move, such as while writing the description, so no
            // content is left without a description.
            Remove(path + Content);

            throw;
        }
        finally
        {
            // After a successful move, the temporary file is already gone and this removes
            // nothing.
            Remove(temporary);
        }
    }

    public async Task<IReadOnlyList<ListExportFileDto>> ListAsync(Guid userId, CancellationToken cancellationToken)
    {
        var folder = new DirectoryInfo(FolderOf(userId));
        var files = new List<ListExportFileDto>();

        foreach (var description in folder.Exists ? folder.GetFiles("*.json") : [])
        {
            var file = await ReadAsync(description.FullName, cancellationToken);

            // An expired description is skipped but stays on disk until Purge removes it.
            if (file is not null && file.ExpiresAt > clock.GetUtcNow())
            {
                files.Add(file);
            }
        }

        return files.OrderByDescending(f => f.CreatedAt).ThenByDescending(f => f.Id).ToList();
    }

    public async Task<(ListExportFileDto File, string Path)?> FindAsync(Guid userId, Guid id, CancellationToken cancellationToken)
    {
        var path = Path.Combine(FolderOf(userId), id.ToString("N"));
        var file = await ReadAsync(path + Description, cancellationToken);

        // Null when the description is missing or unreadable, has expired, or its content file is
        // gone.
        return file is null || file.ExpiresAt <= clock.GetUtcNow() || !File.Exists(path + Content)
            ? null
            : (file, path + Content);
    }

    public void Delete(Guid userId, Guid id)
    {
        var path = Path.Combine(FolderOf(userId), id.ToString("N"));

        // The description goes first, so the file drops out of lists before its content
        // disappears.
        Remove(path + Description);
        Remove(path + Content);
    }

    /// <summary>Every file older than the retention window, including half-written ones — returns how many complete files were removed.</summary>
    public int Purge()
    {
        var root = new DirectoryInfo(Root());
        // Age is judged by last write time, not ExpiresAt, so .tmp files with no description are
        // covered too.
        var limit = clock.GetUtcNow().AddHours(-24).UtcDateTime;
        var removed = 0;

        // The list is taken in full before any file is deleted. Only .bin files count toward the
        // result.
        foreach (var file in root.Exists ? root.EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.LastWriteTimeUtc < limit).ToList() : [])
        {
            Remove(file.FullName);

            removed += file.Extension == Content ? 1 : 0;
        }

        return removed;
    }

    private static async Task<ListExportFileDto?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // A missing file raises an IOException and reads as null, like malformed JSON.
            return JsonSerializer.Deserialize<ListExportFileDto>(await File.ReadAllTextAsync(path, cancellationToken), ApiJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static void Remove(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file another request is still reading, or one that has already gone: nothing to do.
        }
    }

    private string FolderOf(Guid userId) => Path.Combine(Root(), userId.ToString("N"));

    private string Root()
    {
        var name = DatabaseScope.Current;

        // Inside a database scope, and only when a catalog is given, exports live under that
        // database's private root. Otherwise they go under the configured root.
        return Path.Combine(databases is null || name is null ? options.Value.Root : DiskFileStore.PrivateRootOf(options.Value.Root, name, databases.Default.Key), "exports");
    }
}

/// <summary>Removes exported files past their retention window.</summary>
public sealed class CleanupListExportsJob(ListExportStore store) : IScheduledJob
{
    public const string Key = "core.cleanup-list-exports";

    public Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        var removed = store.Purge();

        context.Log($"Removed {removed} exported file(s).");

        return Task.FromResult(JobResult.Success($"{removed}"));
    }
}
