using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The databases the server offers at login. The first entry is the
/// default — served when no selection is made. Each database is its own
/// PostgreSQL database.
/// </summary>
public sealed partial class DatabaseCatalog : IAsyncDisposable
{
    public const string Section = "Databases";
    public const string DefaultKey = "main";

    /// <summary>
    /// Writers hold _lock and swap in whole new collections, never mutating them. Readers take no
    /// lock and see either the old or the new collection.
    /// </summary>
    private volatile IReadOnlyList<DatabaseDefinition> _all;
    private volatile Dictionary<string, DatabaseDefinition> _byKey;
    /// <summary>
    /// One data source per key, created on first use. It is disposed on Relocate, Remove or
    /// DisposeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpgsqlDataSource> _sources = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    // The databases the host left unserved, and the reason it gave.
    private readonly ConcurrentDictionary<string, string> _blocked = new(StringComparer.Ordinal);

    // Databases taken out of service, with the state and a detail. Kept apart from Definition.Maintenance, which comes from
    // the configuration.
    private readonly ConcurrentDictionary<string, (DatabaseUnavailability State, string Detail)> _unavailable =
        new(StringComparer.Ordinal);

    public DatabaseCatalog(IReadOnlyList<DatabaseDefinition> databases)
    {
        Validate(databases);
        // Copied, so later changes to the caller's list do not reach the catalog.
        _all = [.. databases];
        _byKey = databases.ToDictionary(static d => d.Key, StringComparer.Ordinal);
    }

    /// <summary>Records that the host left this database unserved, and why.</summary>
    public void Block(string key, string reason) => _blocked[key] = reason;

    /// <summary>Why the host left this database unserved, or <see langword="null"/> when it did not.</summary>
    public string BlockedReason(string key) => _blocked.GetValueOrDefault(key);

    public IReadOnlyList<DatabaseDefinition> All => _all;
    /// <summary>
    /// Validate keeps at least one entry, so this never indexes an empty list. Add appends, Update
    /// and Relocate replace in place, and Remove refuses the default, so the first entry stays put.
    /// </summary>
    public DatabaseDefinition Default => _all[0];

    /// <summary>The definition for a key, or <see langword="null"/> when none is configured.</summary>
    public DatabaseDefinition Find(string key) => key is null ? null : _byKey.GetValueOrDefault(key);

    /// <summary>The database an exact request address is the <see cref="DatabaseDefinition.Address"/> of — or <see langword="null"/> when no database is.</summary>
    public DatabaseDefinition FindByAddress(string address) => string.IsNullOrEmpty(address) ? null :
        _all.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>Takes a database out of service and records the state and a detail.</summary>
    public void SetUnavailable(string key, DatabaseUnavailability state, string detail = null)
        => _unavailable[key] = (state, detail);

    /// <summary>Brings a database taken out of service back into service.</summary>
    public void SetAvailable(string key) => _unavailable.TryRemove(key, out _);

    /// <summary>Why a database is out of service — or <see langword="null"/> while it is not.</summary>
    public (DatabaseUnavailability State, string Detail)? Unavailable(string key) =>
        _unavailable.TryGetValue(key, out var entry) ? entry : null;

    /// <summary>Whether a database is served now — the definition exists, it is not in maintenance, the host did not leave it
    /// unserved and it has not been taken out of service.</summary>
    public bool IsServed(string key)
    {
        var definition = Find(key);
        return definition is not null && !definition.Maintenance && BlockedReason(key) is null && !_unavailable.ContainsKey(key);
    }

    public DatabaseDefinition Get(string key) =>
        Find(key) ?? throw new InvalidOperationException($"Database '{key}' is not configured.");

    /// <summary>
    /// The source keeps the connection string it was built with. That is why Update refuses a new
    /// one and Relocate drops the cached source.
    /// </summary>
    public NpgsqlDataSource DataSource(string key) =>
        _sources.GetOrAdd(key, k => NpgsqlDataSource.Create(Get(k).ConnectionString));

    /// <summary>Replaces one database's definition; its connection cannot change while the server runs.</summary>
    public void Update(DatabaseDefinition database)
    {
        using var _ = _lock.EnterScope();
        // A different connection here would leave the cached data source pointing at the old
        // server.
        if (Get(database.Key).ConnectionString != database.ConnectionString)
            throw new InvalidOperationException(
                $"The connection of database '{database.Key}' cannot change while the server runs.");
        Replace([.. _all.Select(d => d.Key == database.Key ? database : d)]);
    }

    /// <summary>
    /// Points a database at another connection. The retiring data source is disposed once the definition is replaced.
    /// </summary>
    public void Relocate(DatabaseDefinition database)
    {
        NpgsqlDataSource retiring;
        using (_lock.EnterScope())
        {
            // Called only for its exception, so an unknown key fails before anything is replaced.
            Get(database.Key);
            Replace([.. _all.Select(d => d.Key == database.Key ? database : d)]);
        }
        // Runs after the new definition is published. A source built from here on reads the new
        // connection string, and the retiring one is disposed outside the lock.
        if (_sources.TryRemove(database.Key, out retiring)) retiring.Dispose();
    }

    /// <summary>Adds a database.</summary>
    public void Add(DatabaseDefinition database)
    {
        // A duplicate or invalid key makes Replace throw, and the catalog is left unchanged.
        using (_lock.EnterScope())
            Replace([.. _all, database]);
    }

    /// <summary>Removes a database from the catalog; the default one cannot be removed.</summary>
    public void Remove(string key)
    {
        NpgsqlDataSource retiring;
        using (_lock.EnterScope())
        {
            if (Default.Key == key) throw new InvalidOperationException("The default database cannot be removed.");
            // An unknown key leaves the list as it was and raises no error.
            Replace([.. _all.Where(d => d.Key != key)]);
        }
        if (_sources.TryRemove(key, out retiring)) retiring.Dispose();
    }

    private void Replace(List<DatabaseDefinition> databases)
    {
        // Validated before either field is assigned, so a rejected list changes nothing.
        Validate(databases);
        _byKey = databases.ToDictionary(static d => d.Key, StringComparer.Ordinal);
        _all = databases; // published last, so a reader never sees a torn collection
    }

    private static void Validate(IReadOnlyList<DatabaseDefinition> databases)
    {
        if (databases.Count == 0) throw new InvalidOperationException("At least one database must be configured.");
        foreach (var database in databases)
            if (!IsValidKey(database.Key))
                throw new InvalidOperationException($"Database key '{database.Key}' is not valid (a-z, 0-9, '-', up to 32 characters).");
        // Ordinal, so keys differing only in case would count as distinct. The pattern already
        // rules out upper case.
        if (databases.Select(static d => d.Key).Distinct(StringComparer.Ordinal).Count() != databases.Count)
            throw new InvalidOperationException("Database keys must be unique.");
    }

    public static bool IsValidKey(string key) => key is not null && KeyPattern().IsMatch(key);

    /// <summary>
    /// One to 32 characters, and the first may not be a hyphen. For example, "eu-2" passes, while
    /// "-eu" and "Main" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,31}$")]
    private static partial Regex KeyPattern();

    /// <summary>Falls back to a single default database — for tools and tests that build a context without a host.</summary>
    public static DatabaseCatalog Single(string connectionString) =>
        new([new DatabaseDefinition(DefaultKey, "PrileNix", connectionString)]);

    /// <summary>
    /// Creates every configured database that does not yet exist.
    /// </summary>
    public async Task CreateMissingAsync(ILogger logger, CancellationToken cancellationToken = default)
    {
        // One database at a time, in catalog order. The first failure stops the rest.
        foreach (var database in All) await CreateIfMissingAsync(database.ConnectionString, logger, cancellationToken);
    }

    /// <summary>
    /// Creates the database named in the connection string when it is not there. Connecting to the
    /// database is tried first, so nothing is created when it already exists.
    /// </summary>
    public static async Task CreateIfMissingAsync(string connectionString, ILogger logger, CancellationToken cancellationToken = default)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        try
        {
            await using var probe = new NpgsqlConnection(connectionString);
            // Only a missing database falls through to creation. Authentication, network and other
            // errors propagate.
            await probe.OpenAsync(cancellationToken);
            return;
        }
        catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.InvalidCatalogName) { }

        var name = builder.Database;
        // CREATE DATABASE needs a connection to a database that exists, so the server's "postgres"
        // database is used with the same credentials.
        builder.Database = "postgres";
        await using var server = new NpgsqlConnection(builder.ConnectionString);
        await server.OpenAsync(cancellationToken);
        await using var command = server.CreateCommand();
        // The name cannot be passed as a parameter, so embedded double quotes are doubled. For
        // example, a"b becomes "a""b". Quoting also keeps the name's case.
        command.CommandText = "CREATE DATABASE \"" + name.Replace("\"", "\"\"") + "\"";
        await command.ExecuteNonQueryAsync(cancellationToken);
        logger.LogInformation("Created database {Database}", name);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var source in _sources.Values) await source.DisposeAsync();
    }
}
