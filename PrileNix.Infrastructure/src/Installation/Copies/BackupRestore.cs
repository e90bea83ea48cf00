/*
 * Restores a backup archive into this installation, either whole or as a chosen set of non-system
 * databases, working in a private scratch folder that is always deleted at the end. RunAsync opens
 * the archive, reads its manifest, refuses a copy from a newer host version, and extracts every
 * chosen dump before anything is changed. A dry run stops there. Otherwise it works out each
 * target database, refuses any target that other clients are using, and asks for confirmation. It
 * then creates and restores each database through the injected restore delegate, clears stale
 * running backup runs in the system database, and writes back files and, for a whole restore only,
 * the data protection keys.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Plugins;
using PrileNix.Domain;
using PrileNix.Infrastructure.Files;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Takes a copy back – the whole installation, or only single databases
/// ("chosen") of it. A database that still has other users
/// (pg_stat_activity) is refused. The keys of the stored passwords are
/// restored only with the whole installation, after the databases and files.
/// </summary>
public sealed class BackupRestore(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    string contentRoot,
    Func<string, string, CancellationToken, Task> restore,
    Action<string> log,
    Func<IReadOnlyList<string>, bool> confirm)
{
    public async Task<bool> RunAsync(RestoreOptions options, CancellationToken cancellationToken)
    {
        // An absolute Files:Root (a live installation's) wins over the host's content root.
        var configured = configuration["Files:Root"];
        var filesRoot = Path.GetFullPath(
            string.IsNullOrEmpty(configured) ? new FileStoreOptions().Root : configured, contentRoot);

        var configuredWork = configuration["System:BackupWorkPath"];
        // Each run gets its own subfolder named "restore-" plus the first 8 hex characters of a
        // new GUID, so parallel runs never share dump files. A configured work path is used as
        // given, while the default sits under filesRoot/backups/work.
        var work = Path.Combine(
            string.IsNullOrEmpty(configuredWork) ? Path.Combine(filesRoot, "backups", "work") : configuredWork,
            "restore-" + Guid.NewGuid().ToString("N")[..8]);
        // The folder is created before the try so that the finally block deletes it on every path:
        // success, dry run, refusal, exception or cancellation.
        Directory.CreateDirectory(work);
        try
        {
            log($"Reading {options.File} …");
            using ZipArchive archive = await BackupArchive.OpenAsync(options.File, options.Password, work, cancellationToken);

            var manifest = await BackupArchive.ReadManifestAsync(archive, cancellationToken);
            log($"A copy of {manifest.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm}, version {manifest.AppVersion}" +
                $", {manifest.Databases.Count} databases, " +
                (manifest.FilesIncluded ? $"{manifest.Files} files" : "without files") +
                (manifest.Keys > 0 ? $", {manifest.Keys} keys." : ", without the keys of the stored passwords."));
            // A copy newer than the host is refused.
            if (Version.TryParse(
                manifest.AppVersion.Split(['-', '+'])[0],
                out var copyVersion)
                && Version.TryParse(HostVersion.Current.Split(['-', '+'])[0], out var hostVersion)
                && copyVersion > hostVersion)
            {
                // Only the part before the first '-' or '+' is compared, so a copy of "1.4.0-beta"
                // on host "1.3.2" compares 1.4.0 > 1.3.2 and is refused. If either side does not
                // parse as a Version, the check is skipped.
                throw new DomainException("backup_newer_version", manifest.AppVersion, HostVersion.Current);
            }

            // An empty database list means a whole restore, including the system database, files
            // and keys.
            var partial = options.Databases.Count > 0;
            // Chosen keeps the order of the requested keys and throws for a key that is absent or
            // belongs to the system database, so a partial restore never touches the system
            // database.
            IReadOnlyList<BackupDatabase> chosen = partial ? Chosen(manifest, options.Databases) : manifest.Databases;

            foreach (BackupDatabase database in chosen)
            {
                // The size is shown in MiB, for example 5,242,880 bytes / 1024 / 1024 prints 5.0
                // MB.
                log($"  checking '{database.Key}' ({database.Size / 1024d / 1024d:0.0} MB) …");
                // All dumps are extracted before any database is touched, so a broken archive
                // fails here with every database still unchanged.
                await BackupArchive.ExtractAsync(
                    archive, database, FileOf(work, database), cancellationToken);
            }
            log("The copy is complete and not damaged.");

            if (options.DryRun)
            {
                return true;
            }

            // Targets are resolved and checked before the confirmation, so the user is never asked
            // to approve a restore that would then be refused.
            var targets = await TargetsAsync(chosen, partial, cancellationToken);
            await EnsureNotUsedAsync(targets, cancellationToken);

            // Each confirmation line shows the real database name, the copy's key, and whether an
            // existing database is replaced or a new one created. Declining returns false with
            // nothing changed.
            if (!confirm([.. targets.Select(t => $"{t.Name} ({t.Database.Key})" + (t.Exists ? " – WILL BE REPLACED" : " – new"))]))
            {
                return false;
            }

            foreach (Target target in targets)
            {
                log($"Restoring '{target.Database.Key}' into {target.Name} …");
                // A missing target database is created first, so the restore delegate always
                // receives a connection string to an existing database.
                await DatabaseCatalog.CreateIfMissingAsync(target.ConnectionString, NullLogger.Instance, cancellationToken);
                await restore(target.ConnectionString, FileOf(work, target.Database), cancellationToken);
                // Stale runs are removed only after the system database's own dump has been
                // restored, because that restore is what brings them back.
                if (target.Database.IsSystem)
                {
                    await ForgetRunningAsync(target.ConnectionString, cancellationToken);
                }
            }

            if (!options.SkipFiles && manifest.FilesIncluded)
            {
                log("Restoring the files …");
                // A whole restore passes no filter and writes every entry under files/, while a
                // partial one keeps only the entries FilesOf accepts.
                var copied = await ExtractAsync(archive, "files/", filesRoot, partial ? FilesOf(manifest, options.Databases) : null, cancellationToken);
                log($"  {copied} files.");
            }

            // Keys belong to the whole installation, so a partial restore leaves the current keys
            // in place.
            if (!partial)
            {
                await RestoreKeysAsync(archive, manifest, cancellationToken);
            }

            log("Done. Start the application – it migrates the databases to its version.");
            return true;
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }
    }

    /// <summary>
    /// Only the last segment of the key is used, so a key "a/b" maps to work/b.dump. Extraction and
    /// restore both call this, so they agree on the path.
    /// </summary>
    private static string FileOf(string work, BackupDatabase database)
        => Path.Combine(work, Path.GetFileName(database.Key) + ".dump");

    private static IReadOnlyList<BackupDatabase> Chosen(BackupManifest manifest, IReadOnlyList<string> keys)
        => keys.Select(key =>
                manifest.Databases.FirstOrDefault(d => !d.IsSystem && d.Key == key)
                ?? throw new DomainException("backup_database_missing", key))
            .ToList();

    /// <summary>
    /// On a whole restore, server and database names come from the manifest. On a partial restore,
    /// they come from the live registry, so a database goes back to wherever it is installed now,
    /// and a key missing from the registry throws backup_database_not_installed.
    /// </summary>
    private async Task<List<Target>> TargetsAsync(
        IReadOnlyList<BackupDatabase> databases, bool partial, CancellationToken cancellationToken)
    {
        var system = SystemDatabase.FromConfiguration(configuration);

        List<InstalledDatabase> installed = partial
            ? await InstalledAsync(system, cancellationToken)
            : [];

        List<Target> targets = [];
        foreach (BackupDatabase database in databases)
        {
            string connectionString = database.IsSystem
                ? system.ConnectionString
                : partial
                    ? system.ConnectionStringOf(
                        (installed.FirstOrDefault(d => d.Key == database.Key)
                         ?? throw new DomainException("backup_database_not_installed", database.Key)).Server,
                        installed.First(d => d.Key == database.Key).DatabaseName)
                    : system.ConnectionStringOf(database.Server, database.DatabaseName);
            // Name is the database name taken from the resolved connection string, and Exists is
            // looked up separately for each target.
            targets.Add(new Target(
                database,
                connectionString,
                new NpgsqlConnectionStringBuilder(connectionString).Database!,
                await ExistsAsync(connectionString, cancellationToken)));
        }
        return targets;
    }

    /// <summary>
    /// The installed databases, as the system database's registry lists them.
    /// </summary>
    private static async Task<List<InstalledDatabase>> InstalledAsync(SystemDatabase system, CancellationToken cancellationToken)
    {
        await using SystemDbContext db = system.CreateContext();
        return await db.Databases.ToListAsync(cancellationToken);
    }

    private static async Task<bool> ExistsAsync(string connectionString, CancellationToken cancellationToken)
    {
        NpgsqlConnectionStringBuilder builder = new(connectionString);
        // The check connects to the "postgres" database because the target itself may not exist
        // yet. Pooling is off, so the connection closes on disposal.
        await using NpgsqlConnection connection = new(new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false }.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using NpgsqlCommand command = new("SELECT 1 FROM pg_database WHERE datname = @name", connection);
        command.Parameters.AddWithValue("name", builder.Database!);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// A database with other users blocks its replacement (DROP DATABASE in
    /// pg_restore) – better an early word with the fix than a mid-way error.
    /// </summary>
    private static async Task EnsureNotUsedAsync(IEnumerable<Target> targets, CancellationToken cancellationToken)
    {
        // Idle pooled connections of this process are closed first so they are not counted as
        // users. The query also excludes its own backend through pg_backend_pid().
        NpgsqlConnection.ClearAllPools();
        foreach (Target target in targets.Where(t => t.Exists))
        {
            await using NpgsqlConnection connection = new(new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using NpgsqlCommand command = new(
                "SELECT count(*) FROM pg_stat_activity WHERE datname = @name AND backend_type = 'client backend' AND pid <> pg_backend_pid()",
                connection);
            command.Parameters.AddWithValue("name", target.Name);
            // count(*) returns bigint, read here as long. A single other client session on any
            // existing target aborts the whole restore before any change.
            if (await command.ExecuteScalarAsync(cancellationToken) is long users && users > 0)
            {
                throw new DomainException("backup_database_in_use", target.Name);
            }
        }
    }

    /// <summary>
    /// The restored system database may hold runs of copies that were running
    /// when the copy was made – they would stay "Running" forever, so they are
    /// removed. Only relevant when the table is already there.
    /// </summary>
    private static async Task ForgetRunningAsync(string connectionString, CancellationToken cancellationToken)
    {
        await using NpgsqlConnection connection = new(
            new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // to_regclass returns null when the table is absent, so restoring a copy made before
        // system.backup_runs existed does not fail here.
        await using NpgsqlCommand command = new("""
            DO $$ BEGIN
              IF to_regclass('system.backup_runs') IS NOT NULL THEN DELETE FROM system.backup_runs WHERE "Status" = 'Running'; END IF;
            END $$
            """, connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// public/ is always accepted, db-&lt;key&gt;/ is accepted for each chosen key, and private/
    /// only when the first non-system database is chosen. With a manifest listing system, "shop"
    /// and "crm", restoring ["crm"] skips private/, while ["shop"] includes it.
    /// </summary>
    private static Func<string, bool>? FilesOf(BackupManifest manifest, IReadOnlyList<string> keys)
    {
        // The private files go with the first database.
        var first = manifest.Databases.FirstOrDefault(d => !d.IsSystem)?.Key;
        return name => name.StartsWith("public/", StringComparison.Ordinal)
                       || keys.Any(key => name.StartsWith("db-" + key + "/", StringComparison.Ordinal)
                                          || (key == first && name.StartsWith("private/", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Extracts each entry of <paramref name="subfolder"/> for which
    /// <see cref="BackupArchive.TargetOf"/> gives a path under <paramref name="target"/>;
    /// the filter sees the entry's name relative to the folder.
    /// </summary>
    private static async Task<int> ExtractAsync(
        ZipArchive archive, string subfolder, string target, Func<string, bool>? filter, CancellationToken cancellationToken)
    {
        var count = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string? relative = BackupArchive.TargetOf(target, subfolder, entry.FullName);
            if (relative is null)
            {
                continue;
            }
            // The prefix is cut off, so the filter sees "files/db-crm/a.pdf" as "db-crm/a.pdf".
            string name = entry.FullName[subfolder.Length..];
            if (filter is not null && !filter(name))
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(relative)!);
            await using Stream input = entry.Open();
            // File.Create overwrites an existing file of the same path, and only entries actually
            // written are counted.
            await using FileStream output = File.Create(relative);
            await input.CopyToAsync(output, cancellationToken);
            count++;
        }
        return count;
    }

    private async Task RestoreKeysAsync(ZipArchive archive, BackupManifest manifest, CancellationToken cancellationToken)
    {
        // A copy without keys still restores the databases and only warns.
        if (manifest.Keys == 0)
        {
            log("WARNING: the copy has no keys (made without a password) – passwords and API keys stored in the databases have to be entered again.");
            return;
        }

        var keysPath = configuration["DataProtection:KeysPath"];
        if (!string.IsNullOrEmpty(keysPath))
        {
            log("Restoring the keys of the stored passwords …");
            // A relative KeysPath resolves against contentRoot, and existing key files with the
            // same names are overwritten.
            await ExtractAsync(archive, "keys/", Path.GetFullPath(keysPath, contentRoot), null, cancellationToken);
        }
        else
        {
            log("WARNING: DataProtection:KeysPath is not configured – the keys were not restored; stored passwords cannot be read.");
        }
    }

    /// <summary>
    /// Exists records the state seen in TargetsAsync. It decides both the in-use check and the
    /// confirmation wording.
    /// </summary>
    private sealed record Target(BackupDatabase Database, string ConnectionString, string Name, bool Exists);
}
