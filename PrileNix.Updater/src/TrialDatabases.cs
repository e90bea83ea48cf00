using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater;

/// <summary>
/// The <c>_trial</c> copies of an installation's databases — made on the server
/// each source lives on, cut off from the production installation, and dropped
/// again. A copy, never the original.
/// </summary>
public sealed class TrialDatabases
{
    private readonly SystemDatabase _production;
    private readonly IDatabaseTools _tools;

    /// <summary>Appended to the production database's name.</summary>
    public const string Suffix = "_trial";

    private const int MaxName = 63;

    public TrialDatabases(SystemDatabase production, IDatabaseTools tools)
    {
        _production = production;
        _tools = tools;
    }

    /// <summary>
    /// The name <paramref name="database"/>'s copy carries. Postgres cuts a name at
    /// 63, so a long one is cut and guarded by its own hash — two of them do not end
    /// up on the same name, and the end keeps <see cref="Suffix"/>.
    /// </summary>
    public static string NameOf(string database)
    {
        // A name of up to 57 characters fits unchanged; 57 + 6 is exactly 63.
        if (database.Length + Suffix.Length <= MaxName)
            return database + Suffix;

        // The first 8 hex characters of the name's UTF-8 SHA-256 keep two long names that share a
        // 48-character start apart.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(database)))[..8];
        // A 60-character name: 60 + 6 > 63, so 48 characters are kept, then "_", 8 hex and
        // "_trial": 48 + 1 + 8 + 6 = 63.
        return database[..(MaxName - Suffix.Length - hash.Length - 1)] + "_" + hash + Suffix;
    }

    /// <summary>The name of the system database's copy.</summary>
    public string SystemCopy => NameOf(new NpgsqlConnectionStringBuilder(_production.ConnectionString).Database!);

    // ── The planning ──────────────────────────────────────────────────────

    /// <summary>
    /// What to copy, from the system's own list — a trial follows the system: one
    /// database added there later is copied too, one removed there is not.
    ///
    /// <para><paramref name="only"/> keeps to a part of the production
    /// databases — always among them.</para>
    /// </summary>
    public async Task<List<TrialDatabase>> PlanAsync(IReadOnlyCollection<string>? only, CancellationToken cancellationToken)
    {
        await using var db = _production.CreateContext();
        var all = await db.Databases.AsNoTracking()
            .Where(d => d.ArchivedAt == null).OrderBy(d => d.Position).ThenBy(d => d.CreatedAt).ThenBy(d => d.Key)
            .ToListAsync(cancellationToken);
        // `all` still holds test databases, so all[0] below is the installation's first database
        // by position, test or not.
        var rows = all.Where(d => !d.IsTest).ToList();

        // Null or empty keeps every production database.
        if (only is { Count: > 0 })
        {
            // Every unknown key is reported at once, before anything is narrowed.
            var missing = only.Where(k => rows.All(r => r.Key != k)).ToList();
            if (missing.Count > 0) throw new ArgumentException(
                $"Not a production database of the installation: {string.Join(", ", missing)}.");
            rows = rows.Where(r => only.Contains(r.Key)).ToList();
        }

        // The installation's first database always leads the list, chosen or not.
        if (rows.Count > 0 && rows[0].Key != all[0].Key)
            rows.Insert(0, all[0]);

        // Rows is empty only when no non-archived production database exists; the check above then
        // never reads all[0].
        if (rows.Count <= 0)
            throw new InvalidOperationException("The installation has no production database to copy.");

        return rows
            .Select(r => new TrialDatabase(r.Key, r.Name, r.Server, r.DatabaseName, NameOf(r.DatabaseName)))
            .ToList();
    }

    /// <summary>
    /// The size of the system database and of each database to copy, before any of
    /// them is made — the copy is made on the same server it comes from.
    /// </summary>
    public async Task<long> SizeAsync(IReadOnlyList<TrialDatabase> databases, CancellationToken cancellationToken)
    {
        // The system database is counted too, because CopyAsync copies it as well.
        var total = await SizeOfAsync(_production.ConnectionString, cancellationToken);
        foreach (var database in databases)
            total += await SizeOfAsync(_production.ConnectionStringOf(database.Server, database.Source), cancellationToken);
        return total;
    }

    private static async Task<long> SizeOfAsync(string connectionString, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("SELECT pg_database_size(current_database())", connection);
        // pg_database_size returns a bigint, so the scalar unboxes to long.
        return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    /// <summary>
    /// The system's own copy's connection, aimed at it. Naming a database that is
    /// not a trial raises.
    /// </summary>
    public string SystemCopyConnection => Guarded(_production.ConnectionString, SystemCopy);

    /// <summary>
    /// A copy's server's connection, aimed at the copy. Naming a database that is
    /// not a trial raises.
    /// </summary>
    public string CopyConnection(TrialDatabase database) =>
        Guarded(_production.ConnectionStringOf(database.Server, database.Source), database.Copy);

    private static string Guarded(string connectionString, string database)
    {
        // Every create, copy and drop target passes through here; names from NameOf always end in
        // Suffix and pass.
        if (!database.EndsWith(Suffix, StringComparison.Ordinal))
            throw new InvalidOperationException($"'{database}' is not a database of a trial.");
        // Only the database changes; host, port and credentials stay those of the source.
        return new NpgsqlConnectionStringBuilder(connectionString) { Database = database }.ConnectionString;
    }

    // ── The copies ────────────────────────────────────────────────────────

    /// <summary>
    /// Copies the system's database and each chosen production database — same
    /// server, same schema, same data. The system's copy is isolated with
    /// <see cref="IsolateAsync"/> before the other databases are copied.
    /// </summary>
    public async Task CopyAsync(IReadOnlyList<TrialDatabase> databases, string version, Action<string> log, CancellationToken cancellationToken)
    {
        log($"  copy of the system database …");
        await CopyOneAsync(_production.ConnectionString, SystemCopy, cancellationToken);

        // Isolating before the other copies means that if a later copy fails, the system copy
        // already lists only trial names, not production ones.
        await IsolateAsync(databases, cancellationToken);

        foreach (var database in databases)
        {
            log($"  copy of '{database.Key}' …");
            await CopyOneAsync(_production.ConnectionStringOf(database.Server, database.Source), database.Copy,
                cancellationToken);
        }
    }

    /// <summary>
    /// One database as another one — <c>CREATE DATABASE … TEMPLATE template0</c> on
    /// the server the source is reached from, then the contents carried over by
    /// <see cref="IDatabaseTools.CopyAsync"/>.
    /// </summary>
    private async Task CopyOneAsync(string source, string copy, CancellationToken cancellationToken)
    {
        // The guard runs before CREATE, so a name without the suffix raises before anything is
        // created on the server.
        var target = Guarded(source, copy);
        await using (var connection = new NpgsqlConnection(source))
        {
            await connection.OpenAsync(cancellationToken);
            // Quotes inside the name are doubled for the identifier. CREATE DATABASE fails if the
            // copy already exists, and it runs outside any transaction.
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{copy.Replace("\"", "\"\"")}\" TEMPLATE template0",
                connection);
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        // The new database starts empty from template0; all schema and data come from this step.
        await _tools.CopyAsync(source, target, cancellationToken);
    }

    /// <summary>
    /// Turns the system's own copy into an installation of the trial's own: its
    /// database list keeps only the copied databases, each pointed at its copy,
    /// marked as a test and with scheduled jobs off; the installation's tokens,
    /// publisher and maintenance window are cleared, and its recorded backups go.
    /// </summary>
    public async Task IsolateAsync(IReadOnlyList<TrialDatabase> databases, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(SystemCopyConnection);
        await connection.OpenAsync(cancellationToken);
        // One transaction: if any step fails before commit, disposing it rolls back, so the copy
        // is either fully isolated or untouched.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // "<> ALL" over an empty array is true for every row, so an empty list would delete
            // every database row.
            await Exec("DELETE FROM system.databases WHERE \"Key\" <> ALL(@keys)",
                new NpgsqlParameter("keys", databases.Select(d => d.Key).ToArray()));
            foreach (var database in databases)
                await Exec("UPDATE system.databases SET \"DatabaseName\" = @copy, \"IsTest\" = true, " +
                           "\"ScheduledJobs\" = false, \"CopiedAt\" = now() WHERE \"Key\" = @key",
                    new NpgsqlParameter("copy", database.Copy), new NpgsqlParameter("key", database.Key));

            // No WHERE clause: every installation row is cleared.
            await Exec("UPDATE system.installation SET \"TokenKey\" = NULL, \"PublisherToken\" = NULL, \"PublisherServer\" = NULL," +
                       "\n    \"MaintenanceFrom\" = NULL, \"MaintenanceUntil\" = NULL, \"MaintenanceNote\" = NULL, \"MaintenanceBy\" = NULL");

            // The backups the production installation recorded describe the real
            // databases, not these copies.
            await Exec("DELETE FROM system.database_backups");

            await transaction.CommitAsync(cancellationToken);
        }
        finally { await transaction.DisposeAsync(); }

        // Each statement runs on the same connection and inside the same transaction.
        async Task Exec(string sql, params NpgsqlParameter[] parameters)
        {
            await using var command = new NpgsqlCommand(sql, connection, transaction);
            command.Parameters.AddRange(parameters);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Drops the copies — the system's own and each one's, each on the server its
    /// database lives on. Naming a database that is not a trial raises.
    /// </summary>
    public async Task DropAsync(IReadOnlyList<TrialDatabase> databases, CancellationToken cancellationToken)
    {
        // The system copy is dropped first, on the production system's server.
        await DropOneAsync(_production.ConnectionString, SystemCopy, cancellationToken);
        foreach (var database in databases)
            await DropOneAsync(_production.ConnectionStringOf(database.Server, database.Source), database.Copy,
                cancellationToken);
    }

    private static async Task DropOneAsync(string serverConnection, string copy, CancellationToken cancellationToken)
    {
        // Only a trial database may be dropped.
        Guarded(serverConnection, copy);

        // Pooled connections this process still holds are closed first, so the
        // drop below finds its copy unused.
        NpgsqlConnection.ClearAllPools();

        // The connection targets the source database, never the copy, since Postgres will not drop
        // the database a session is connected to.
        await using var connection = new NpgsqlConnection(serverConnection);
        await connection.OpenAsync(cancellationToken);
        // IF EXISTS makes a missing copy a no-op, so a drop after a partial copy still succeeds;
        // FORCE ends other sessions still on it.
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{copy.Replace("\"", "\"\"")}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Which of <paramref name="databases"/>' copies already exist, each asked on its
    /// own server, plus the system's own copy.
    /// </summary>
    public async Task<List<string>> ExistingAsync(IReadOnlyList<TrialDatabase> databases, CancellationToken cancellationToken)
    {
        var found = new List<string>();
        // Prepend puts the system copy first in both the checks and the result.
        foreach (var (connection, name) in databases
                     .Select(d => (connection: _production.ConnectionStringOf(d.Server, d.Source), name: d.Copy))
                     .Prepend((_production.ConnectionString, SystemCopy)))
        {
            await using var conn = new NpgsqlConnection(connection);
            await conn.OpenAsync(cancellationToken);
            await using var command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", conn);
            command.Parameters.AddWithValue("name", name);
            // A null scalar means no row, so the copy does not exist.
            if (await command.ExecuteScalarAsync(cancellationToken) is not null) found.Add(name);
        }

        return found;
    }
}
