/*
 * Creates, lists, restores and prunes database backups; each backup is a timestamped folder of
 * dump files plus a JSON manifest. CreateAsync dumps through the given IDatabaseTools and writes
 * the manifest last. Read, RestoreAsync and All all depend on that manifest, so a folder without
 * it is never listed. CreateScheduledAsync runs a second instance over the scheduled subfolder,
 * then parses the stamps from the folder names and passes them to ScheduledRotation to pick which
 * backups to delete.
 */
using System.Text.Json;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater;

/// <summary>
/// One database of a backup: its key and the dump file that lies beside
/// the backup's manifest.
/// </summary>
public sealed record BackupEntry(string Key, string File);

public sealed class Backups(string folder, IDatabaseTools tools)
{
    public const string ManifestFile = "backup.json";
    public const string ScheduledFolder = "scheduled";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IDatabaseTools tools = tools;

    public string Folder { get; } = Path.GetFullPath(folder);

    public async Task<string> CreateAsync(string from, string to,
        IReadOnlyList<InstalledDatabaseRef> databases, Action<string> log, CancellationToken cancellationToken)
    {
        // A backup from 1.2 to 1.3 gets a name like stamp_1.2_to_1.3. The stamp comes first so
        // that All's ordinal sort follows time and Stamp can split on '_'.
        var directory = Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd-HHmmss}_{from}_to_{to}");
        Directory.CreateDirectory(directory);
        var entries = new List<BackupEntry>();

        foreach (var database in databases)
        {
            var file = database.Key + ".dump";
            log($"  copy of '{database.Key}' …");
            await tools.DumpAsync(database.ConnectionString, Path.Combine(directory, file), cancellationToken);
            entries.Add(new(database.Key, file));
        }

        // The manifest is written only after every dump succeeds, so a run that fails midway
        // leaves a folder that All skips.
        await File.WriteAllTextAsync(Path.Combine(directory, ManifestFile),
            JsonSerializer.Serialize(new BackupManifest(from, to, DateTimeOffset.Now, entries), Json), cancellationToken);
        return directory;
    }

    public async Task RestoreAsync(string directory,
        IReadOnlyList<InstalledDatabaseRef> databases, Action<string> log, CancellationToken cancellationToken)
    {
        var manifest = Read(directory);
        foreach (var entry in manifest.Databases)
        {
            // A key missing from the installation throws here, but databases restored earlier in
            // this loop stay restored. Installation databases that are absent from the manifest
            // are left untouched.
            var target = databases.FirstOrDefault(d => d.Key == entry.Key)
                         ?? throw new InvalidOperationException($"The database '{entry.Key}' of the copy is not in the installation any more.");
            log($"  restoring '{entry.Key}' …");
            await tools.RestoreAsync(target.ConnectionString, Path.Combine(directory, entry.File), cancellationToken);
        }
    }

    /// <summary>
    /// A missing file throws from File.ReadAllText; only JSON that deserializes to null reaches the
    /// InvalidDataException.
    /// </summary>
    public static BackupManifest Read(string directory) =>
        JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(Path.Combine(directory, ManifestFile)), Json)
        ?? throw new InvalidDataException($"No {ManifestFile} in {directory}.");

    /// <summary>
    /// Every backup the folder holds, newest first.
    /// </summary>
    public List<string> All()
    {
        if (!Directory.Exists(Folder)) return [];
        // Names begin with yyyyMMdd-HHmmss, so a descending ordinal sort puts the newest first.
        return Directory.GetDirectories(Folder)
            .Where(d => File.Exists(Path.Combine(d, ManifestFile)))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Creates a backup under the scheduled folder and deletes the ones
    /// the daily and weekly rotation no longer keeps.
    /// </summary>
    public async Task<(string Directory, List<string> Removed)> CreateScheduledAsync(string version,
        IReadOnlyList<InstalledDatabaseRef> databases, int daily, int weekly, Action<string> log,
        CancellationToken cancellationToken)
    {
        // The scheduled subfolder has no manifest of its own, so this instance's All and Prune
        // never list it or delete it.
        var scheduled = new Backups(Path.Combine(Folder, ScheduledFolder), tools);
        var directory = await scheduled.CreateAsync(version, version, databases, log, cancellationToken);
        // The list includes the backup just created. Folders whose name does not start with a
        // parsable stamp are left out of the rotation and never deleted here.
        var stamps = scheduled.All().Select(d => (d, Stamp: Stamp(Path.GetFileName(d)))).Where(s => s.Stamp is not null)
            .ToDictionary(s => s.d, s => s.Stamp!.Value);
        var removed = ScheduledRotation.ToRemove(stamps, daily, weekly);
        foreach (var backup in removed) Directory.Delete(backup, true);
        return (directory, removed);
    }

    /// <summary>The stamp a backup's name opens with, <c>yyyyMMdd-HHmmss</c>.</summary>
    private static DateTime? Stamp(string name) =>
        DateTime.TryParseExact(name.Split('_')[0], "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var stamp) ? stamp : null;

    /// <summary>
    /// Deletes every backup past the <paramref name="keep"/> newest; at
    /// least one is always kept.
    /// </summary>
    public List<string> Prune(int keep)
    {
        // With five backups, keep 3 deletes the two oldest. Keep 0 or below becomes 1, so the
        // newest survives.
        var removed = All().Skip(Math.Max(1, keep)).ToList();
        foreach (var backup in removed) Directory.Delete(backup, true);
        return removed;
    }
}
