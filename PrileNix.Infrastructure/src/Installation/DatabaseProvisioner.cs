/*
 * Manages tenant databases on PostgreSQL servers: it creates, test-copies, moves, archives,
 * restores and deletes them, backs them up, and handles their administrator accounts and plugin
 * data. Each database appears in three places that the code keeps in step: a row in the system
 * database (InstalledDatabase), a definition in the in-memory DatabaseCatalog that serves it, and
 * the physical database on its server. A change usually runs in this order: validate the input,
 * wait on the shared semaphore, check the system rows, create or drop on the server, add or remove
 * the catalog entry, then do work that must run inside DatabaseScope.Enter(key) with services from
 * a fresh scope, and finally write the row. When a step fails, the code undoes the catalog entry
 * and the server database it created, then rethrows. Move, restore, delete and plugin-data
 * deletion first write a dump into the backup folder and record it as a DatabaseBackupRecord.
 */
using System.Globalization;
using System.Security.Claims;
using Npgsql;
using PrileNix.Contracts.Api;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Files;
using PrileNix.Infrastructure.Forms;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Users;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Creates, fills, archives and removes the installed databases in the operator console (9.7): a new
/// database on a server (an empty one, or a copy of an existing one) with its own administrator and the
/// enabled plugins. Cleaning a copy removes what it must not serve – the scheduled work, the outgoing
/// messages and the web hooks that fired at the original's addresses – without touching the originals;
/// archiving takes a database out of service without losing it; deleting a database copies it away first.
/// </summary>
public sealed partial class DatabaseProvisioner
{
    /// <summary>The AppSetting holding the folder the copies of the databases are collected in.</summary>
    public const string BackupPathKey = "System:BackupPath";

    /// <summary>
    /// Static with a count of one, so every instance in the process shares it. Creating,
    /// test-copying, moving, restoring, archiving, un-archiving, deleting, adding an administrator
    /// and deleting plugin data each wait on it and release it in a finally block, so no two of
    /// them run at once.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    /// <summary>The reason saved with the manual copies.</summary>
    public const string ManualBackupReason = "manual";

    /// <summary>The reason saved with the copies made before a database restore.</summary>
    public const string BeforeRestoreReason = "before-restore";

    /// <summary>The reason saved with the copies of a database made for moving it.</summary>
    public const string MoveBackupReason = "move";

    /// <summary>
    /// Holds the recorded InstalledDatabase and backup rows and derives the per-server connection
    /// strings, both the provisioning one and the one for a given database.
    /// </summary>
    private readonly SystemDatabase _systemDatabase;
    /// <summary>
    /// The databases being served. Find returns null for archived or unregistered keys, and
    /// DataSource gives the pool that is cleared before the server-side operations.
    /// </summary>
    private readonly DatabaseCatalog _catalog;
    /// <summary>
    /// Invalidate(key) is called after every change to a database's plugin rows or to whether it is
    /// served, so later reads see the new state.
    /// </summary>
    private readonly PluginStates _states;
    /// <summary>
    /// Scopes are opened inside DatabaseScope.Enter(key) whenever the resolved migrator,
    /// CoreDbContext or UserManager must act on one particular database.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Tables, each with an optional row filter, that CopySettingsAsync copies from a template
    /// database. Duplicates by table name are dropped there.
    /// </summary>
    private readonly IEnumerable<SettingsTableRegistration> _settingsTables;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Supplies the timestamps for records and backup file names.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<DatabaseProvisioner> _logger;
    /// <summary>
    /// The optional dependencies change behaviour when null. Without a plugin catalog, no plugins
    /// are listed or enabled. Without tools, a new PostgresTools is built from configuration on
    /// each use. Without a dumper, GuardedDumper is used. Without file store options, private files
    /// are not copied or deleted and the backup folder uses a default root. Without license or
    /// limits, those checks are skipped.
    /// </summary>
    private readonly PluginCatalog? _plugins;
    private readonly PostgresTools? _tools;
    private readonly IDatabaseDumper? _dumper;
    private readonly IOptions<FileStoreOptions>? _files;
    private readonly LicenseService? _license;
    private readonly LicenseLimits? _limits;
    private readonly Tenancy? _tenancy;

    /// <summary>
    /// The first eight dependencies are required. The rest default to null so the class can be
    /// built where copying, licensing or file storage is not set up.
    /// </summary>
    public DatabaseProvisioner(
        SystemDatabase system,
        DatabaseCatalog catalog,
        PluginStates states,
        IServiceScopeFactory scopes,
        IEnumerable<SettingsTableRegistration> settingsTables,
        IConfiguration configuration,
        TimeProvider clock,
        ILogger<DatabaseProvisioner> logger,
        PluginCatalog? plugins = null,
        PostgresTools? tools = null,
        IDatabaseDumper? dumper = null,
        IOptions<FileStoreOptions>? files = null,
        LicenseService? license = null,
        LicenseLimits? limits = null,
        Tenancy? tenancy = null)
    {
        // Fields are assigned as given, with no null checks on the required ones.
        _systemDatabase = system; _catalog = catalog; _states = states; _scopes = scopes; _settingsTables = settingsTables;
        _configuration = configuration; _clock = clock; _logger = logger; _plugins = plugins;
        _tools = tools;
        _dumper = dumper;
        _files = files;
        _license = license;
        _limits = limits;
        _tenancy = tenancy;
    }

    /// <summary>
    /// Falls back to a Tenancy with default options, built again on each read, when none was
    /// injected.
    /// </summary>
    private Tenancy Tenancy => _tenancy ?? new Tenancy(new TenancyOptions());

    /// <summary>The default address a test copy is born with – the source's address with a <c>-test</c>
    /// ending, the source's part cut to 58 characters.</summary>
    public static string? TestAddressOf(string? address) => address is null
        ? null
        : (address.Length > 58 ? address[..58].TrimEnd('-') : address) + "-test";

    /// <summary>The switchable plugins, for choosing which a new database enables – described in the
    /// current display language.</summary>
    public IReadOnlyList<OperatorPluginDto> Plugins() =>
        (_plugins?.Loaded ?? [])
        .Where(p => _states.IsDistributed(p.Manifest))
        .Select(p => new OperatorPluginDto(
            p.Manifest.Id,
            p.Manifest.Name,
            p.Manifest.DescriptionIn(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
            p.Manifest.Dependencies,
            p.Manifest.EnabledByDefault,
            p.Manifest.RequiresLicense,
            !p.Manifest.RequiresLicense || _license is null || _license.Covers(p.Manifest.Id)))
        .ToList();

    /// <summary>
    /// The database a database is stored in by default – the short form of its key
    /// (<see cref="DatabaseKeys.ServerName"/>), the same for every server.
    /// </summary>
    public static string DefaultDatabaseName(string key) => DatabaseKeys.ServerName(key);

    /// <summary>
    /// The test key a copy of <paramref name="key"/> takes – <c>{key}-test</c>.
    /// </summary>
    public static string TestKeyOf(string key) => key + "-test";

    /// <summary>Whether the copy tools are available on the default server.</summary>
    public Task<TestCopyToolsDto> CopyToolsAsync(CancellationToken cancellationToken) =>
        (_tools ?? new PostgresTools(_configuration)).CheckAsync(_systemDatabase.ProvisioningConnectionOf("Default"), cancellationToken);

    /// <summary>
    /// Copies an existing database as a test install under a key of its own on the source's server –
    /// through the server's own template copy or the copy tools – marks it a test, migrates and cleans it,
    /// copies the company's own files and records the installed database beside it (9.7s2). Making a copy
    /// again replaces the previous one when asked to.
    /// </summary>
    public async Task<InstalledDatabase> CopyAsTestAsync(
        string sourceKey, CreateTestCopyRequest request, string copiedBy, CancellationToken cancellationToken)
    {
        // The source must be a served database. Archived ones are removed from the catalog, so
        // Find returns null for them and the copy is refused as not found.
        var source = _catalog.Find(sourceKey) ?? throw new NotFoundException("Database", sourceKey);
        // Copies are made only from real databases, never from another test copy.
        if (source.IsTest) throw new DomainException("database_copy_of_test", source.Name);

        // The copy is created on the source's own server, which must still be a configured server,
        // because a template copy only works within one server.
        var server = source.Server;
        if (!_systemDatabase.IsServer(server)) throw new DomainException("database_server_unknown", server);

        // The key is fixed by the source, for example "acme" becomes "acme-test". It is checked
        // again because the suffix can push a key that was valid before past the key rules.
        var key = TestKeyOf(sourceKey);
        if (!DatabaseCatalog.IsValidKey(key)) throw new DomainException("database_key_invalid");
        // A blank requested name falls back to the source's name plus " – TEST", for example
        // "Acme" becomes "Acme – TEST". An explicit name is trimmed and must be 1 to 200
        // characters.
        var name = string.IsNullOrWhiteSpace(request.Name) ? source.Name + " – TEST" : request.Name.Trim();
        if (name.Length is > 200 or 0) throw new DomainException("database_name_invalid");

        var testEmail = InstalledDatabaseService.TestEmail(request.TestEmail);

        // Everything from the key checks onward runs under the shared lock, so no concurrent
        // create or copy can claim the same key or name.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            InstalledDatabase? previous;
            int position;
            await using (var system = _systemDatabase.CreateContext())
            {
                // Read without tracking, because the old row is later removed with
                // ExecuteDeleteAsync and a fresh row is inserted.
                previous = await system.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == key, cancellationToken);
                // The next list position is one past the highest. With no rows, the null maximum
                // becomes -1 and the position 0. With a highest position of 4, it is 5.
                position = ((await system.Databases.MaxAsync(d => (int?)d.Position, cancellationToken)) ?? -1) + 1;
            }
            if (previous is not null)
            {
                // An existing row under the test key may only be replaced if it is a test copy of
                // this same source. Any other owner of the key is refused, and a matching copy
                // also needs Overwrite.
                if (!previous.IsTest || previous.CopyOf != sourceKey) throw new DomainException("database_key_taken", key);
                if (!request.Overwrite) throw new DomainException("database_copy_exists", previous.Name);
            }
            else if (_catalog.Find(key) is not null) throw new DomainException("database_key_taken", key);

            // A replaced copy keeps the server database name it had. A new one uses the short form
            // of its key.
            var databaseName = previous?.DatabaseName ?? DefaultDatabaseName(key);
            // The connection string is built for the source's server, which is where the copy is
            // made.
            var connectionString = _systemDatabase.ConnectionStringOf(server, databaseName);
            // Replacing a copy first takes the old one out of service, drops it and deletes its
            // row. The same name is then created afresh.
            if (previous is not null)
            {
                if (_catalog.Find(key) is not null) _catalog.Remove(key);
                _states.Invalidate(key);
                // With rethrow set, a failed drop ends the call here, before creating a database
                // under a name that may still exist.
                await DropOnServerAsync(previous.Server, databaseName, rethrow: true);
                await using (var system = _systemDatabase.CreateContext())
                    await system.Databases.Where(d => d.Key == key).ExecuteDeleteAsync(cancellationToken);
            }

            // Records whether this call created the server database, so the catch below drops only
            // a database it made. A name that already exists throws before this is set.
            var created = false;
            try
            {
                // The template method has the server copy the source with CREATE DATABASE …
                // TEMPLATE. The other method creates an empty database and fills it through the
                // PostgreSQL copy tools.
                if (request.Method == TestCopyMethod.Template)
                {
                    await CopyByTemplateAsync(source, server, databaseName, cancellationToken);
                    created = true;
                }
                else
                {
                    await CreateOnServerAsync(server, databaseName, cancellationToken);
                    created = true;
                    // The flag is set before the tool copy, so a failed copy still drops the empty
                    // database that was just created.
                    await (_tools ?? new PostgresTools(_configuration)).CopyAsync(source.ConnectionString, connectionString, cancellationToken);
                }
                // A replaced copy keeps its previous address. A new one gets the source's address
                // with "-test" appended, for example "shop" becomes "shop-test". A source without
                // an address gives a copy without one.
                var testAddress = previous?.Address ?? TestAddressOf(source.Address);
                // The fourth argument marks the definition as a test, the same position where
                // CreateAsync passes request.IsTest. The fifth is false, where CreateAsync passes
                // the opposite of IsTest.
                var definition = new DatabaseDefinition(key, name, connectionString, true, false, server, testEmail) { Address = testAddress };
                // Registered before migrating, because MigrateAndCleanAsync enters this key's
                // scope and CleanCopyAsync refuses a key whose catalog definition is not a test.
                _catalog.Add(definition);
                await MigrateAndCleanAsync(key, cancellationToken);
                // The company's private files are copied from the source's folder to the copy's,
                // with the default database's key passed along.
                if (_files is not null) await DiskFileStore.CopyPrivateAsync(_files.Value.Root, sourceKey, key, _catalog.Default.Key, cancellationToken);

                // One timestamp serves as both CopiedAt and CreatedAt.
                var now = _clock.GetUtcNow();
                // ScheduledJobs is false, so the copy runs no scheduled work.
                var record = new InstalledDatabase
                {
                    Key = key, Name = name, Server = server, DatabaseName = databaseName, IsTest = true,
                    ScheduledJobs = false,
                    TestEmail = testEmail,
                    Address = testAddress,
                    CopyOf = sourceKey, CopiedAt = now,
                    Position = previous?.Position ?? position,
                    CreatedAt = now, CreatedBy = copiedBy,
                };
                // The row is written last. If saving it fails, the catch below still removes the
                // catalog entry, the server database and the files.
                await using (var setting = _systemDatabase.CreateContext())
                {
                    setting.Databases.Add(record);
                    await setting.SaveChangesAsync(cancellationToken);
                }
                _logger.LogInformation("Database {Source} copied as the test database {Key} ({Method}) by {Operator}",
                    sourceKey, key, request.Method, copiedBy);
                return record;
            }
            catch
            {
                // The rollback reverses the steps in order: catalog entry, plugin state, server
                // database, then private files. A previous copy that was dropped above is not
                // brought back.
                if (_catalog.Find(key) is not null) _catalog.Remove(key);
                _states.Invalidate(key);
                // Uses the default rethrow of false, so a failed drop is only logged and the
                // original exception is the one that propagates.
                if (created) await DropOnServerAsync(server, databaseName);
                if (_files is not null) DiskFileStore.DeletePrivate(_files.Value.Root, key, _catalog.Default.Key);
                // The bare throw keeps the original exception and its stack.
                throw;
            }
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Creates the new database as a copy of the source made by the server itself
    /// (<c>CREATE DATABASE … TEMPLATE</c>).
    /// </summary>
    private async Task CopyByTemplateAsync(DatabaseDefinition source, string serverName, string databaseName, CancellationToken cancellationToken)
    {
        // A template must have no other connection: the source's are closed first, and a race that
        // still finds one retries.
        var databaseOfSource = new NpgsqlConnectionStringBuilder(source.ConnectionString).Database!;
        // Connects to the target server's provisioning database, not to the source, so this
        // connection does not itself block the template copy.
        var connectionString = _systemDatabase.ProvisioningConnectionOf(serverName);
        await using var target = new NpgsqlConnection(connectionString);
        await target.OpenAsync(cancellationToken);
        // A name already present on the server is refused before any of the source's connections
        // are terminated.
        await using (var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", target))
        {
            exists.Parameters.AddWithValue("name", databaseName);
            if (await exists.ExecuteScalarAsync(cancellationToken) is not null) throw new DomainException("database_exists", databaseName);
        }
        // The owner clause is worked out once and reused across the retries.
        var ownerClause = OwnerClause(serverName, databaseName, target);
        // Up to five attempts. Each one closes the source's connections again, because a new
        // connection can arrive between the terminate and the CREATE.
        for (var attempt = 1; ; attempt++)
        {
            // Clears the source's data source and every Npgsql pool in this process, so idle
            // pooled connections stop holding the source open.
            _catalog.DataSource(source.Key).Clear();
            NpgsqlConnection.ClearAllPools();
            // Terminates every other backend connected to the source, including those from other
            // processes. The own backend is excluded by pid.
            await using (var terminate = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @name AND pid <> pg_backend_pid()", target))
            {
                terminate.Parameters.AddWithValue("name", databaseOfSource);
                await terminate.ExecuteNonQueryAsync(cancellationToken);
            }
            try
            {
                // Both names are double-quoted. Quotes inside the source name are doubled, so a
                // name like a"b becomes "a""b".
                await using var copy = new NpgsqlCommand($"CREATE DATABASE \"{databaseName}\" TEMPLATE \"{databaseOfSource.Replace("\"", "\"\"")}\"{ownerClause}", target);
                await copy.ExecuteNonQueryAsync(cancellationToken);
                // Leaves the loop on success. Only a failure reaches the delay below.
                break;
            }
            catch (PostgresException ex) when (ex.SqlState == "55006" && attempt < 5) { } // source in use – retry
            catch (PostgresException ex) when (ex.SqlState == "55006")
            {
                // After the fifth in-use failure the retries stop and the operator sees
                // database_copy_in_use. Any other PostgreSQL error propagates unchanged.
                throw new DomainException("database_copy_in_use", source.Name);
            }
            // The back-off grows with each attempt: 300, 600, 900 and 1200 ms after attempts one
            // to four. The fifth failure throws without waiting, so at most 3000 ms is spent
            // waiting.
            await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), cancellationToken);
        }
    }

    /// <summary>
    /// Brings a fresh copy's schema up to date, then cleans it. Migration runs in its own scope,
    /// which is disposed before the cleaners open theirs.
    /// </summary>
    private async Task MigrateAndCleanAsync(string key, CancellationToken cancellationToken)
    {
        // The migrator is resolved inside this key's scope, so it migrates the copy and not the
        // current request's database.
        using (DatabaseScope.Enter(key))
        {
            await using var scope = _scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<DatabaseMigrator>().MigrateAsync(cancellationToken);
        }
        await CleanCopyAsync(key, cancellationToken);
    }

    /// <summary>
    /// Cleans a test copy of the scheduled work, the outgoing messages and the web hooks – whatever
    /// declares itself cleanable (an add-in's own records too), inside the database's own scope, one unit
    /// of work.
    /// </summary>
    public async Task CleanCopyAsync(string key, CancellationToken cancellationToken)
    {
        // Only test copies are cleaned. An unknown key also fails, because a null definition does
        // not match the pattern.
        var definition = _catalog.Find(key);
        if (definition is not { IsTest: true }) throw new InvalidOperationException(
            $"The database '{key}' is not a test one – only copies are cleaned.");

        // The cleaners are resolved inside this key's scope, so they delete from the copy and
        // never from its original.
        using (DatabaseScope.Enter(key))
        {
            await using var scope = _scopes.CreateAsyncScope();
            // Collects every registered ITestCopyCleaner, in registration order. With none
            // registered, nothing is deleted and the log reports 0.
            var cleaners = scope.ServiceProvider.GetServices<ITestCopyCleaner>().ToList();
            // All cleaners run inside one ExecuteAsync of the scope's unit of work, one after
            // another in list order.
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
            {
                foreach (var cleaner in cleaners) await cleaner.CleanAsync(ct);
            }, cancellationToken);
            _logger.LogInformation("Test copy {Key} cleaned by {Count} cleaner(s)", key, cleaners.Count);
        }
        // Plugin states are invalidated after cleaning, since cleaners may remove plugin-owned
        // records.
        _states.Invalidate(key);
    }

    /// <summary>
    /// Records a new database, creates its empty database on the server, migrates it, copies the
    /// settings of a template database when one is given, enables the chosen plugins and creates its
    /// administrator. ONE at a time; any step failing removes what was created (a created database
    /// included).
    /// </summary>
    public async Task<InstalledDatabase> CreateAsync(CreateDatabaseRequest request, string createdBy, CancellationToken cancellationToken)
    {
        // The key is trimmed and lower-cased before validation, for example " Acme " becomes
        // "acme". A null key becomes the empty string and then goes through the same check.
        var key = (request.Key ?? "").Trim().ToLowerInvariant();
        if (!DatabaseCatalog.IsValidKey(key)) throw new DomainException("database_key_invalid");
        var name = (request.Name ?? "").Trim();
        // The trimmed name must be 1 to 200 characters.
        if (name is { Length: 0 } or { Length: > 200 }) throw new DomainException("database_name_invalid");
        // With no database name given, the short form of the key is used. Either way, the name is
        // checked below.
        var databaseName = string.IsNullOrWhiteSpace(request.DatabaseName)
            ? DefaultDatabaseName(key) : request.DatabaseName.Trim();
        // At most 63 characters, PostgreSQL's identifier limit, using only lowercase ASCII
        // letters, digits and underscores. For example "acme_2" passes, while "Acme-2" is refused.
        // This rule also makes the unescaped quoting in CREATE DATABASE hold.
        if (databaseName.Length > 63 || !databaseName.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_'))
            throw new DomainException("database_server_name_invalid");

        // A template must be a database being served right now, because its settings are read
        // through its catalog data source.
        if (request.TemplateKey is { Length: > 0 } template && _catalog.Find(template) is null)
            throw new DomainException("database_template_unknown");
        // With no server given, the one with the fewest recorded databases is chosen.
        var serverName = string.IsNullOrWhiteSpace(request.Server) ? await LeastUsedServerAsync(cancellationToken) : request.Server.Trim();
        if (!_systemDatabase.IsServer(serverName)) throw new DomainException("database_server_unknown", serverName);

        // An administrator name and password are required. Their content is checked later by
        // Identity.
        if (string.IsNullOrWhiteSpace(request.AdminUserName) || string.IsNullOrWhiteSpace(request.AdminPassword))
            throw new DomainException("database_admin_required");
        // The result is discarded here, so this call matters only if it rejects the names before
        // the lock is taken. FillAsync calls it again to use the result.
        UserProfiles.Names(request.AdminFirstName, request.AdminLastName);
        // In cloud tenancy a blank address falls back to the key, so "acme" is served at "acme".
        // Otherwise the given address is normalized, and a blank one is passed on as given.
        var address = Tenancy.Normalize(string.IsNullOrWhiteSpace(request.Address) && Tenancy.IsCloud ? key : request.Address);

        // License limits apply only to real databases, and only when limits are registered. The
        // database count is checked, then the active users plus the one administrator. With
        // MaxUsers 10 and 10 active, 11 is over the limit and the request is refused.
        if (!request.IsTest && _limits is not null)
        {
            _limits.EnsureCanAddDatabase();
            if (_license?.License?.MaxUsers is { } maxUsers
                && await _limits.ActiveUsersAsync(cancellationToken) + 1 > maxUsers)
                throw new DomainException("license_limit_users", maxUsers);
        }

        // The uniqueness checks below run under the lock, so two parallel requests cannot both
        // pass them.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            await using (var system = _systemDatabase.CreateContext())
            {
                // The key must be free both among the rows (including archived ones, which are not
                // in the catalog) and in the catalog.
                if (await system.Databases.AnyAsync(d => d.Key == key, cancellationToken) || _catalog.Find(key) is not null)
                    throw new DomainException("database_key_taken", key);
                // The address must be unique among all rows. A null address skips this check.
                if (address is not null && await system.Databases.AnyAsync(d => d.Address == address, cancellationToken))
                    throw new DomainException("company_address_taken", address);
            }

            var connectionString = _systemDatabase.ConnectionStringOf(serverName, databaseName);
            // Created outside the try, so a refusal here (for example the name already exists)
            // leaves nothing to undo.
            await CreateOnServerAsync(serverName, databaseName, cancellationToken);
            // A real database gets scheduled jobs and a test install does not, matching the
            // ScheduledJobs value written to the row.
            var definition = new DatabaseDefinition(key, name, connectionString, request.IsTest, !request.IsTest, serverName) { Address = address };
            _catalog.Add(definition);
            // From here on the server database and the catalog entry exist, so any failure must
            // remove both.
            try
            {
                await FillAsync(key, request, cancellationToken);
                await using (var system = _systemDatabase.CreateContext())
                {
                    // Position is one past the current highest, computed inside the lock, so two
                    // creations cannot get the same number.
                    var record = new InstalledDatabase
                    {
                        Key = key,
                        Name = name,
                        Server = serverName,
                        DatabaseName = databaseName,
                        IsTest = request.IsTest,
                        // A test install runs no scheduled work.
                        ScheduledJobs = !request.IsTest,
                        Address = address,
                        Position = (await system.Databases.MaxAsync(d => (int?)d.Position, cancellationToken) ?? -1) + 1,
                        CreatedAt = _clock.GetUtcNow(),
                        CreatedBy = createdBy,
                    };
                    system.Databases.Add(record);
                    // The row is saved only after the database is filled. A failed save is handled
                    // by the catch like any other step.
                    await system.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("Database {Database} ({Key}) created by {Operator}", databaseName, key, createdBy);
                    return record;
                }
            }
            catch
            {
                // The undo removes the catalog entry and drops the server database without
                // rethrowing a drop failure, so the original exception is the one reported.
                _catalog.Remove(key);
                _states.Invalidate(key);
                await DropOnServerAsync(serverName, databaseName, rethrow: false);
                throw;
            }
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Fills a freshly created database in a fixed order: schema, template settings, plugin states,
    /// administrator, then custom fields. Each step needs the tables the earlier ones made.
    /// </summary>
    private async Task FillAsync(string key, CreateDatabaseRequest request, CancellationToken cancellationToken)
    {
        using (DatabaseScope.Enter(key))
        {
            // The migration scope is disposed before the settings copy, which works on raw
            // connections rather than services.
            await using (var scope = _scopes.CreateAsyncScope())
            {
                await scope.ServiceProvider.GetRequiredService<DatabaseMigrator>().MigrateAsync(cancellationToken);
            }
            // Settings are copied after migration, so the target tables exist for the binary COPY.
            if (request.TemplateKey is { Length: > 0 } template) await CopySettingsAsync(template, key, cancellationToken);

            // A single scope is used for the plugin rows, the administrator and the custom fields.
            await using var plugins = _scopes.CreateAsyncScope();
            var core = plugins.ServiceProvider.GetRequiredService<CoreDbContext>();
            // Chosen ids are matched case-insensitively, so "Crm" and "crm" are the same plugin.
            var chosen = request.Plugins.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var now = _clock.GetUtcNow();
            // Every loaded plugin gets a state row: enabled if chosen, disabled otherwise. Chosen
            // ids that match no loaded plugin are ignored, and dependencies are not checked here.
            // For example, with A, B and C loaded and "b" chosen, only B is enabled.
            foreach (var plugin in _plugins?.Loaded ?? [])
            {
                // A row may already exist from the migration or the template copy. In that case it
                // is updated instead of added.
                var state = await core.PluginStates.FindAsync([plugin.Manifest.Id], cancellationToken);
                if (state is null) { state = new PluginState { PluginId = plugin.Manifest.Id }; core.PluginStates.Add(state); }
                state.Enabled = chosen.Contains(plugin.Manifest.Id);
                state.UpdatedAt = now;
            }
            await core.SaveChangesAsync(cancellationToken);
            // Invalidated before the administrator is created, so later readers see the new plugin
            // states.
            _states.Invalidate(key);

            // Then the administrator, and the custom fields the new database's own plugins declare.
            await CreateAdministratorAsync(plugins.ServiceProvider, request.AdminUserName, UserProfiles.Names(request.AdminFirstName, request.AdminLastName), request.AdminEmail, request.AdminPassword);
            // Custom fields are provisioned in the same scope and database, after the plugin rows
            // are saved.
            await plugins.ServiceProvider.GetRequiredService<CustomFieldProvisioner>().ProvisionAsync();
        }
    }

    private async Task CopySettingsAsync(string templateKey, string targetKey, CancellationToken cancellationToken)
    {
        // When several registrations name the same table, the first one wins.
        var tables = _settingsTables.DistinctBy(t => t.Table).ToList();
        // The template is read on its own connection, outside the target's transaction.
        await using var source = await _catalog.DataSource(templateKey).OpenConnectionAsync(cancellationToken);
        // The target connection carries the transaction, so the delete and all inserts commit
        // together or not at all.
        await using var target = await _catalog.DataSource(targetKey).OpenConnectionAsync(cancellationToken);
        // One transaction, reversed order (leaves first) to clear; the target's rows have no other
        // references yet (empty database), so only these tables matter.
        await using var transaction = await target.BeginTransactionAsync(cancellationToken);
        // Deletes in reverse registration order, then inserts in forward order. With tables
        // registered as [parent, child], child is cleared before parent and parent is filled
        // before child.
        foreach (var table in tables.AsEnumerable().Reverse())
        {
            await using var delete = new NpgsqlCommand($"DELETE FROM {table.Table}", target, transaction);
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }
        foreach (var table in tables)
        {
            // With a filter, COPY reads a subquery, as in COPY (SELECT * FROM t WHERE f) TO
            // STDOUT. Without one, it copies the whole table.
            var selection = table.Filter is { Length: > 0 } filter ? $"(SELECT * FROM {table.Table} WHERE {filter})" : table.Table;
            await using var reader = await source.BeginRawBinaryCopyAsync($"COPY {selection} TO STDOUT (FORMAT BINARY)", cancellationToken);
            // Binary COPY needs the same column order and types on both sides. The target was just
            // migrated to the current schema.
            await using var writer = await target.BeginRawBinaryCopyAsync($"COPY {table.Table} FROM STDIN (FORMAT BINARY)", cancellationToken);
            // Streams the template's binary output straight into the target without parsing rows.
            await reader.CopyToAsync(writer, cancellationToken);
        }
        // Without this commit, disposing the transaction rolls it back, leaving the target with
        // only its migration defaults.
        await transaction.CommitAsync(cancellationToken);
        _logger.LogInformation("Settings of {Template} copied into {Database}: {Count} table(s)", templateKey, targetKey, tables.Count);
    }

    /// <summary>
    /// Creates the physical database on its server, through the server's provisioning connection. A
    /// database that already exists by this name is refused (<see cref="DomainException"/>). A login role
    /// other than the database's own makes the database's role its owner (<see cref="OwnerClause"/>).
    /// </summary>
    private async Task CreateOnServerAsync(string serverName, string databaseName, CancellationToken cancellationToken)
    {
        // Uses the server's provisioning connection, because creating a database needs a
        // connection to some other database on that server.
        await using var server = new NpgsqlConnection(_systemDatabase.ProvisioningConnectionOf(serverName));
        await server.OpenAsync(cancellationToken);
        await using (var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", server))
        {
            exists.Parameters.AddWithValue("name", databaseName);
            // Refuses instead of reusing a database that already exists, so the rollback drop
            // never removes a database this call did not create.
            if (await exists.ExecuteScalarAsync(cancellationToken) is not null) throw new DomainException("database_exists", databaseName);
        }
        await using (var create = new NpgsqlCommand($"CREATE DATABASE \"{databaseName}\"{OwnerClause(serverName, databaseName, server)}", server))
            await create.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// <c>""</c> when the database's own role is the one connected (or none is given), and an
    /// <c>OWNER</c> clause naming the database's role otherwise.
    /// </summary>
    private string OwnerClause(string serverName, string databaseName, NpgsqlConnection server)
    {
        // The owner is the user in the database's own connection string. If that user differs from
        // the provisioning login, it is named as OWNER, with quotes doubled. For example,
        // connecting as "postgres" with app user "acme_app" gives OWNER "acme_app".
        var owner = new NpgsqlConnectionStringBuilder(_systemDatabase.ConnectionStringOf(serverName, databaseName)).Username;
        return owner is { Length: > 0 } && owner != new NpgsqlConnectionStringBuilder(server.ConnectionString).Username
            ? $" OWNER \"{owner.Replace("\"", "\"\"")}\""
            : "";
    }

    /// <summary>The server holding the fewest recorded databases.</summary>
    private async Task<string> LeastUsedServerAsync(CancellationToken cancellationToken)
    {
        await using (var system = _systemDatabase.CreateContext())
        {
            // Counts rows per server, archived ones included, since they still occupy their
            // server.
            var used = await system.Databases.GroupBy(d => d.Server).Select(g => new { Server = g.Key, Count = g.Count() }).ToListAsync(cancellationToken);
            // Servers with no rows count as 0. Ties keep the order of Servers(), because OrderBy
            // is stable. For example, with A:3, B:1 and C without rows, C is chosen. First throws
            // if no servers are configured.
            return _systemDatabase.Servers()
                .OrderBy(s => used.FirstOrDefault(u => u.Server == s)?.Count ?? 0)
                .First();
        }
    }

    /// <summary>Each server served, with the number of databases on it and its PostgreSQL version, or why
    /// it could not be reached.</summary>
    public async Task<IReadOnlyList<DatabaseServerDto>> ServersAsync(CancellationToken cancellationToken)
    {
        // The counts are read once, before any server is contacted.
        List<(string Server, int Count)> used;
        await using (var system = _systemDatabase.CreateContext())
        {
            used = (await system.Databases.GroupBy(d => d.Server).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(cancellationToken))
                .Select(g => (g.Key, g.Count)).ToList();
        }
        var servers = new List<DatabaseServerDto>();
        foreach (var server in _systemDatabase.Servers())
        {
            string? version = null;
            string? error = null;
            try
            {
                // Probes each server through its "postgres" database with a 5-second connect
                // timeout, so one unreachable server does not stall the whole list.
                var builder = new NpgsqlConnectionStringBuilder(_systemDatabase.ConnectionStringOf(server, "postgres")) { Timeout = 5 };
                await using var connection = new NpgsqlConnection(builder.ConnectionString);
                await connection.OpenAsync(cancellationToken);
                // The version is read from the open connection's server information.
                version = connection.PostgreSqlVersion.ToString();
            }
            catch (Exception ex) when (ex is NpgsqlException or TimeoutException or InvalidOperationException)
            {
                // Only connection-type failures are caught, and they become the row's error, cut
                // to 300 characters. Any other exception ends the whole listing.
                error = ex.Message.Length > 300 ? ex.Message[..300] : ex.Message;
            }
            // A server with no rows gets the default tuple from FirstOrDefault, so its count is 0.
            servers.Add(new DatabaseServerDto(server, _systemDatabase.HostOf(server), used.FirstOrDefault(u => u.Server == server).Count, version, error));
        }
        return servers;
    }

    /// <summary>
    /// Removes a database from its server – forcibly. <paramref name="rethrow"/> re-throws instead of
    /// logging a failure.
    /// </summary>
    private async Task DropOnServerAsync(string serverName, string databaseName, bool rethrow = false)
    {
        // Used both to roll back failed creations and to remove databases on purpose. Callers
        // decide with rethrow whether a failure may be swallowed.
        try
        {
            // Clear the pools first, so no pooled connection to the database lingers, then drop – forcibly
            // (PostgreSQL 13 and later).
            NpgsqlConnection.ClearAllPools();
            // Opened without the caller's token, so a cleanup after a cancelled operation still
            // runs.
            await using var server = new NpgsqlConnection(_systemDatabase.ProvisioningConnectionOf(serverName));
            await server.OpenAsync();
            // IF EXISTS makes a missing database a no-op. FORCE ends any sessions still connected.
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{databaseName}\" WITH (FORCE)", server);
            await drop.ExecuteNonQueryAsync();
        }
        catch (Exception ex) when (!rethrow)
        {
            // Reached only when rethrow is false. The failure is logged and the caller carries on.
            _logger.LogError(ex, "The database {Database} of a failed creation could not be removed", databaseName);
        }
    }

    /// <summary>
    /// The services must come from a scope entered on the target database, so the role and user
    /// land in that database's identity tables.
    /// </summary>
    private static async Task CreateAdministratorAsync(IServiceProvider services, string userName, (string First, string Last) name, string? email, string password)
    {
        var roles = services.GetRequiredService<RoleManager<AppRole>>();
        // The Administrator role is created only if the database lacks it, with a time-ordered
        // version 7 Guid.
        if (!await roles.RoleExistsAsync("Administrator"))
            Ensure(await roles.CreateAsync(new AppRole { Id = Guid.CreateVersion7(), Name = "Administrator" }));
        var users = services.GetRequiredService<UserManager<AppUser>>();
        // The username is trimmed, and a blank email is stored as null.
        var admin = new AppUser
        {
            Id = Guid.CreateVersion7(), UserName = userName.Trim(),
            FirstName = name.First, LastName = name.Last,
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
        };
        // CreateAsync runs the registered password and user validators. Any error becomes a
        // DomainException through Ensure.
        Ensure(await users.CreateAsync(admin, password));
        Ensure(await users.AddToRoleAsync(admin, "Administrator"));
    }

    /// <summary>
    /// Adds an administrator to a database that has no accounts yet, with its password set at once.
    /// </summary>
    public async Task AddAdministratorAsync(string key, CreateDatabaseAdministratorRequest request, CancellationToken cancellationToken)
    {
        // Works only on served databases. An archived key is not found.
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
            throw new DomainException("database_admin_required");
        // The names are checked before the lock is taken.
        var name = UserProfiles.Names(request.FirstName, request.LastName);
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            // Both true and null refuse: a database whose accounts cannot be read is treated as
            // already having some, so this never adds a second administrator unchecked.
            if (await HasUsersAsync(key, cancellationToken) is not false) throw new DomainException("database_has_users", key);
            // The one new user is checked against the license's user limit for this database.
            if (_limits is not null) await _limits.EnsureCanAddUsersAsync(key, 1, cancellationToken);
            // The identity services are resolved inside this key's scope, so the account is
            // written to that database.
            using (DatabaseScope.Enter(key))
            {
                await using var scope = _scopes.CreateAsyncScope();
                await CreateAdministratorAsync(scope.ServiceProvider, request.UserName,
                    name, request.Email, request.Password);
                _logger.LogInformation("Administrator {UserName} added to the database {Database} without accounts", request.UserName.Trim(), key);
            }
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Whether the database holds any account; null when that cannot be told (the database is
    /// unreachable or not built yet), which callers treat as "has accounts".
    /// </summary>
    public async Task<bool?> HasUsersAsync(string key, CancellationToken cancellationToken)
    {
        // Unknown keys throw. Reachability problems give null instead.
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        try
        {
            // Reads through the catalog's data source directly, with no service scope, so a
            // database that has not been migrated yet can still be probed.
            await using var connection = await _catalog.DataSource(key).OpenConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT EXISTS (SELECT 1 FROM core.\"AspNetUsers\")";
            // EXISTS always yields one boolean row, so the cast does not meet a null.
            return (bool)(await command.ExecuteScalarAsync(cancellationToken))!;
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            // A missing table surfaces as a PostgresException, which is an NpgsqlException, so a
            // database without the identity schema also gives null.
            return null;
        }
    }

    /// <summary>The database's own accounts – its administrators first, then by username.</summary>
    public async Task<IReadOnlyList<DatabaseUserDto>> ListUsersAsync(string key, CancellationToken cancellationToken)
    {
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        using (DatabaseScope.Enter(key))
        {
            await using var scope = _scopes.CreateAsyncScope();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            // The administrators' ids, collected to mark each listed account.
            var administrators = (await users.GetUsersInRoleAsync("Administrator")).Select(u => u.Id).ToHashSet();
            // All accounts are loaded into memory. The final ordering happens below, in
            // culture-aware code.
            var all = await users.Users.AsNoTracking().OrderBy(u => u.UserName).ToListAsync(cancellationToken);
            // Accounts carrying the must-change-password claim with value "true" are flagged.
            var flagged = (await users.GetUsersForClaimAsync(new Claim("tfc.must_change_password", "true"))).Select(u => u.Id).ToHashSet();
            // Administrators come first, then the others, each group sorted by username in the
            // current culture and ignoring case. An account counts as locked only while its
            // LockoutEnd lies in the future.
            return all
                .Select(u => new DatabaseUserDto(
                    u.Id, u.UserName ?? "", u.Email,
                    administrators.Contains(u.Id),
                    u.LockoutEnd is { } end && end > DateTimeOffset.UtcNow,
                    flagged.Contains(u.Id)))
                .OrderByDescending(u => u.IsAdministrator).ThenBy(u => u.UserName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Sets (or replaces) the account's password by an operator – the same rules the password setter
    /// applies. <see cref="SetDatabaseUserPasswordRequest.ResetTwoFactor"/> clears its two-factor setup too,
    /// <see cref="SetDatabaseUserPasswordRequest.Unlock"/> clears a lockout and
    /// <see cref="SetDatabaseUserPasswordRequest.MustChange"/> makes the account change the password on its
    /// next sign-in. The account's sign-ins are revoked.
    /// </summary>
    public async Task SetUserPasswordAsync(string key, Guid userId, SetDatabaseUserPasswordRequest request, string operatorName, CancellationToken cancellationToken)
    {
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        using (DatabaseScope.Enter(key))
        {
            await using var scope = _scopes.CreateAsyncScope();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            // The id is looked up in this key's database, so an account from another database is
            // not found.
            var user = await users.FindByIdAsync(userId.ToString()) ?? throw new NotFoundException("User", userId);
            // The validators run before the old password is removed, so a rejected password leaves
            // the account with its current one. A null password is checked as the empty string.
            foreach (var validator in users.PasswordValidators)
                Ensure(await validator.ValidateAsync(users, user, request.Password ?? ""));
            // The removal and re-adding together replace an existing password or set one where
            // there was none.
            Ensure(await users.RemovePasswordAsync(user));
            Ensure(await users.AddPasswordAsync(user, request.Password ?? ""));
            // With Unlock set, both the lockout end and the failed-attempt count are cleared.
            if (request.Unlock)
            {
                // Clear the lockout and the failure count.
                await users.SetLockoutEndDateAsync(user, null);
                await users.ResetAccessFailedCountAsync(user);
            }
            // Only the must-change flag is replaced – other claims stay untouched.
            var flags = (await users.GetClaimsAsync(user)).Where(c => c.Type == "tfc.must_change_password").ToList();
            if (flags.Count > 0) await users.RemoveClaimsAsync(user, flags);
            if (request.MustChange) await users.AddClaimAsync(user, new Claim("tfc.must_change_password", "true"));
            // The two-factor reset uses this scope's CoreDbContext, in the same database.
            if (request.ResetTwoFactor) await TwoFactorService.ResetAsync(users,
                scope.ServiceProvider.GetRequiredService<CoreDbContext>(), user, cancellationToken);

            // The account's open sessions end with their refresh tokens.
            var signedIn = DateTimeOffset.UtcNow;
            // Every unrevoked refresh token of the account gets the same revocation time in one
            // bulk update, ending all its sessions.
            await scope.ServiceProvider.GetRequiredService<CoreDbContext>().RefreshTokens
                .Where(t => t.UserId == user.Id && t.RevokedAt == null)
                .ExecuteUpdateAsync(t => t.SetProperty(x => x.RevokedAt, signedIn), cancellationToken);

            // Logged as a warning, because an operator changed a user's credential.
            _logger.LogWarning("The operator {Operator} set a new password of {UserName} in the database {Database}", operatorName, user.UserName, key);
        }
    }

    /// <summary>
    /// Turns a failed IdentityResult into a DomainException, with all error descriptions joined by
    /// spaces. Role creation, user creation and password setting all use it.
    /// </summary>
    private static void Ensure(IdentityResult result)
    {
        if (!result.Succeeded)
            throw new DomainException("database_admin_invalid", string.Join(" ", result.Errors.Select(e => e.Description)));
    }

    /// <summary>
    /// Takes a database to another server (7.16k): copies it (<see cref="BackUpAsync"/>, kept in the
    /// backup folder), creates its database there and restores the copy into it, then records the new
    /// server, prepares it and drops the old database. ONE at a time; a failing copy leaves the database
    /// as it was. Confirmation by its key.
    /// </summary>
    public async Task MoveAsync(string key, MoveDatabaseRequest request, string operatorName, CancellationToken cancellationToken)
    {
        // Read from the system database, so an archived database is found here and then refused
        // below.
        InstalledDatabase source;
        await using (var system = _systemDatabase.CreateContext())
        {
            source = await system.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                ?? throw new NotFoundException("Database", key);
        }
        // The typed confirmation must equal the key exactly, case-sensitive, after trimming.
        if (!string.Equals((request.Confirm ?? "").Trim(), key, StringComparison.Ordinal))
            throw new DomainException("database_move_confirm", key);

        // A blank target becomes the empty string, which IsServer is expected to reject.
        var target = (request.Server ?? "").Trim();
        if (!_systemDatabase.IsServer(target)) throw new DomainException("database_server_unknown", target);
        // With no name given, the database keeps its current name on the new server.
        var databaseName = string.IsNullOrWhiteSpace(request.DatabaseName) ? source.DatabaseName : request.DatabaseName.Trim();
        if (databaseName.Length > 63 || !databaseName.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_'))
            throw new DomainException("database_server_name_invalid");
        // Moving to the same server under another name is allowed. Only the identical server and
        // name are refused.
        if (target == source.Server && databaseName == source.DatabaseName)
            throw new DomainException("database_move_same_server", target); // no database to send
        // Only databases in service can be moved, since the copy is read through the catalog.
        if (source.ArchivedAt is not null || _catalog.Find(key) is null)
            throw new DomainException("database_restore_inactive", key); // out of service

        var tool = _tools ?? new PostgresTools(_configuration);
        var targetConnection = _systemDatabase.ConnectionStringOf(target, databaseName);
        // The dump tools must be available both for the source and on the target server, because
        // the dump is also how the data gets back in.
        if (!(await tool.CheckAsync(_catalog.Get(key).ConnectionString, cancellationToken)).DumpAvailable
            || !(await tool.CheckAsync(_systemDatabase.ProvisioningConnectionOf(target), cancellationToken)).DumpAvailable)
            throw new DomainException("database_backup_tools_missing"); // the copy is the way back – it needs the tools

        // The availability change and all server work happen under the lock.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            // Out of service while it is copied.
            _catalog.SetUnavailable(key, DatabaseUnavailability.Moving, null);
            // Set once the target exists, so the catch blocks drop only a database this call made.
            var created = false;
            try
            {
                // Pooled connections to the source are cleared before dumping it.
                _catalog.DataSource(key).Clear();
                // The dump is recorded under the "move" reason and stays in the backup folder
                // after the move.
                var copy = await BackUpAsync(source, MoveBackupReason, operatorName, cancellationToken);
                // Fails with database_exists if the target name is taken. The flag stays false, so
                // the foreign database is not dropped.
                await CreateOnServerAsync(target, databaseName, cancellationToken);
                created = true;
                // Restores from the dump file just written, found by its file name in the backup
                // folder.
                await tool.RestoreAsync(targetConnection, Path.Combine(BackupFolder(), copy.FileName), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled copy drops the target only when this call created it, and the
                // database is served again where it was.
                if (created) await DropOnServerAsync(target, databaseName);
                // Back in service at its old place. Cancellation is rethrown unchanged.
                _catalog.SetAvailable(key);
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // On failure the source is untouched. Only the target is dropped, and only if this
                // call created it.
                if (created) await DropOnServerAsync(target, databaseName); // the half-made copy is the target's own
                _catalog.SetAvailable(key);
                _logger.LogError(ex, "Moving the company {Key} to the server {Server} failed – it stays where it was", key, target);
                // A DomainException is rethrown as it is. Anything else is wrapped as
                // database_move_failed with the message.
                throw ex as DomainException ?? new DomainException("database_move_failed", ex.Message);
            }

            // The record and the catalogue follow the database to its new server.
            var oldServer = source.Server;
            // The old location is kept for the drop at the end, since the entity is overwritten
            // below.
            var oldName = source.DatabaseName;
            // The row is updated before the catalog, so both describe the new server from here on.
            await using (var update = _systemDatabase.CreateContext())
            {
                var entry = await update.Databases.SingleAsync(d => d.Key == key, cancellationToken);
                (entry.Server, entry.DatabaseName) = (target, databaseName);
                await update.SaveChangesAsync(cancellationToken);
                // Later steps use the saved entity, which now carries the target server and name.
                source = entry;
            }
            // Rebuilds the catalog's definition from the updated row, replacing the old
            // connection.
            _catalog.Relocate(_systemDatabase.Definition(source));
            try
            {
                // Preparation of the new database, with the flag set to true, as in
                // RestoreBackupAsync.
                await new DatabaseStartup(_scopes).PrepareAsync(key, true, cancellationToken);
                _states.Invalidate(key);
                // Put back in service only after successful preparation.
                _catalog.SetAvailable(key);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The database is recorded at its new server – only its preparation failed.
                _catalog.SetUnavailable(key, DatabaseUnavailability.MigrationFailed, ex.Message is { Length: > 500 } miss ? miss[..500] : ex.Message);
                // The database stays unavailable with the failure's first 500 characters as the
                // reason shown.
                _logger.LogError(ex, "The company {Key} moved to the server {Server}, but its migration failed", key, target);
            }
            // The old database is dropped whether preparation succeeded or not, because the row
            // already points to the new one. A failed drop is only logged.
            await DropOnServerAsync(oldServer, oldName);
            // Logged as a warning, with the old and new server and name.
            _logger.LogWarning("Company database {Key} moved from {OldServer}/{OldName} to {Server}/{Name} by {Operator}", key, oldServer, oldName, target, databaseName, operatorName);
        }
        finally { OneAtATime.Release(); }
    }

    // ── copies, archive and deletion ─────────────────────────────────────────────────────────────────

    /// <summary>The folder the copies are collected in – the configured one, or
    /// <c>backups/deleted</c> under the file store by default.</summary>
    public string BackupFolder()
    {
        // A configured path, relative or absolute, is made absolute against the process's current
        // directory. Without one, the folder is backups/deleted under the file store root, or
        // under the default root when no options were injected.
        var configured = _configuration[BackupPathKey];
        return Path.GetFullPath(configured is { Length: > 0 } ? configured
            : Path.Combine(_files?.Value.Root ?? new FileStoreOptions().Root, "backups", "deleted"));
    }

    /// <summary>
    /// Copying counts as available when a dumper is injected, even if the tools are missing. The
    /// tools are still checked for their version.
    /// </summary>
    public async Task<DatabaseBackupStatusDto> BackupStatusAsync(CancellationToken cancellationToken)
    {
        var tools = await CopyToolsAsync(cancellationToken);
        return new DatabaseBackupStatusDto(BackupFolder(), _dumper is not null || tools.DumpAvailable, tools.Version);
    }

    /// <summary>
    /// Makes a copy of a database right away (7.16c) – the same place and dump format as the copies a
    /// removal leaves.
    /// </summary>
    public async Task<DatabaseBackupDto> BackUpNowAsync(string key, string operatorName, CancellationToken cancellationToken)
    {
        // Read from the system database, so an archived database can also be copied.
        InstalledDatabase row;
        await using (var system = _systemDatabase.CreateContext())
        {
            row = await system.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                ?? throw new NotFoundException("Database", key);
        }
        // The row's server must still be configured, since the dump connects to it.
        if (!_systemDatabase.IsServer(row.Server)) throw new DomainException("database_server_unknown", row.Server);
        // Runs without the shared lock, so a manual copy can run alongside other operations.
        return await BackUpAsync(row, ManualBackupReason, operatorName, cancellationToken);
    }

    /// <summary>
    /// Restores a copy into its database: a copy of the current state is made first, the database is out
    /// of service while restored and prepared again. Confirmation by the database's key.
    /// </summary>
    public async Task RestoreBackupAsync(Guid id, ConfirmDeletionRequest request, string operatorName, CancellationToken cancellationToken)
    {
        // Both the backup row and its database's row must exist. A backup of a deleted database is
        // refused as inactive.
        DatabaseBackupRecord backup;
        InstalledDatabase row;
        await using (var system = _systemDatabase.CreateContext())
        {
            backup = await system.Backups.AsNoTracking().SingleOrDefaultAsync(b => b.Id == id, cancellationToken)
                ?? throw new NotFoundException("Backup", id);
            row = await system.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == backup.DatabaseKey, cancellationToken)
                ?? throw new DomainException("database_restore_inactive", backup.DatabaseKey);
        }
        // The database must be in service. An archived one is refused.
        if (_catalog.Find(row.Key) is null) throw new DomainException("database_restore_inactive", row.Key);
        // Confirmed by the database's key, not by the backup's id.
        if (!string.Equals((request.Confirm ?? "").Trim(), row.Key, StringComparison.Ordinal))
            throw new DomainException("database_restore_confirm", row.Key);
        var file = Path.Combine(BackupFolder(), backup.FileName);
        // A recorded copy whose file is gone is refused before anything changes.
        if (!File.Exists(file)) throw new DomainException("database_backup_file_missing", backup.FileName);

        var tool = _tools ?? new PostgresTools(_configuration);
        // Only the tools are checked, because the restore goes through them even when a dumper is
        // injected.
        if (!(await tool.CheckAsync(_catalog.Get(row.Key).ConnectionString, cancellationToken)).DumpAvailable)
            throw new DomainException("database_backup_tools_missing");

        // The safety copy, the outage and the restore all happen under the lock.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            // The current state is copied while still in service. If that copy fails, nothing has
            // changed yet.
            await BackUpAsync(row, BeforeRestoreReason, operatorName, cancellationToken);
            // Taken out of service with no reason text while the restore runs.
            _catalog.SetUnavailable(row.Key, DatabaseUnavailability.Restoring, null);
            try
            {
                // Pooled connections are cleared so none are left over from before the restore.
                _catalog.DataSource(row.Key).Clear();
                // Restores into the database at its current connection string, the same place the
                // copy came from.
                await tool.RestoreAsync(_catalog.Get(row.Key).ConnectionString, file, cancellationToken);
                // Prepared again after the restore, because the restored data may have an older
                // schema.
                await new DatabaseStartup(_scopes).PrepareAsync(row.Key, true, cancellationToken);
                _states.Invalidate(row.Key);
                _catalog.SetAvailable(row.Key);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Stays out of service with the first 500 characters of the error, so a partly
                // restored database is not served.
                _catalog.SetUnavailable(row.Key, DatabaseUnavailability.Restoring, ex.Message.Length > 500 ? ex.Message[..500] : ex.Message);
                _logger.LogError(ex, "Restoring the copy {File} into the company database {Key} failed – the company is not served", backup.FileName, row.Key);
                throw new DomainException("database_restore_failed", ex.Message);
            }
            _logger.LogWarning("Company database {Key} restored from the copy {File} by {Operator}", row.Key, backup.FileName, operatorName);
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Dumps one database into the backup folder, records the copy and returns it. Move, restore,
    /// delete and plugin-data deletion all call it before changing anything.
    /// </summary>
    private async Task<DatabaseBackupDto> BackUpAsync(
        InstalledDatabase row, string reason, string operatorName, CancellationToken cancellationToken)
    {
        var folder = BackupFolder();
        // Creates the folder on first use. An existing folder is fine.
        Directory.CreateDirectory(folder);
        var now = _clock.GetUtcNow();
        // The file name is the key, the UTC time as yyyyMMdd-HHmmss and the reason, ending in
        // .dump. Colons in the reason become dashes, so reason "plugin:crm" gives
        // key_<time>_plugin-crm.dump.
        var fileName = $"{row.Key}_{now:yyyyMMdd-HHmmss}_{(reason == "database" ? "database" : reason.Replace(':', '-'))}.dump";
        var file = Path.Combine(folder, fileName);
        // The connection is built from the row, not the catalog, so archived databases can be
        // dumped too.
        var connectionString = _systemDatabase.ConnectionStringOf(row.Server, row.DatabaseName);
        try
        {
            // An injected dumper wins. Otherwise GuardedDumper checks that the tools are available
            // before dumping.
            await (_dumper ?? new GuardedDumper(_tools ?? new PostgresTools(_configuration))).DumpAsync(connectionString, file, cancellationToken);
        }
        catch
        {
            // A partial file is removed before the failure propagates, so no unrecorded file is
            // left behind.
            if (File.Exists(file)) File.Delete(file);
            throw;
        }
        var size = new FileInfo(file).Length;
        // An empty file means the dump produced nothing. It is deleted and refused rather than
        // recorded.
        if (size == 0)
        {
            File.Delete(file);
            throw new DomainException("database_copy_failed", "empty copy");
        }

        // The record keeps the database's title and server name, so it can still be read after the
        // database is gone.
        var record = new DatabaseBackupRecord
        {
            DatabaseKey = row.Key, DatabaseTitle = row.Name, ServerDatabase = row.DatabaseName,
            Reason = reason, FileName = fileName, Size = size, CreatedAt = now, CreatedBy = operatorName,
        };
        await using (var system = _systemDatabase.CreateContext())
        {
            system.Backups.Add(record);
            await system.SaveChangesAsync(cancellationToken);
        }
        _logger.LogInformation("Copy of the database {Key} made into {File} ({Size} B) – {Reason}",
            row.Key, file, size, reason);
        // The file was just written, so it is reported as present.
        return Dto(record, true);
    }

    /// <summary>
    /// The file-presence flag is passed in by the caller, not stored in the record.
    /// </summary>
    private static DatabaseBackupDto Dto(DatabaseBackupRecord b, bool exists) =>
        new(b.Id, b.DatabaseKey, b.DatabaseTitle, b.ServerDatabase, b.Reason, b.FileName, b.Size, b.CreatedAt, b.CreatedBy, exists);

    /// <summary>The recorded copies, newest first, each with whether its file is still there.</summary>
    public async Task<IReadOnlyList<DatabaseBackupDto>> BackupsAsync(CancellationToken cancellationToken)
    {
        await using var system = _systemDatabase.CreateContext();
        // Newest first, by creation time.
        var records = await system.Backups.AsNoTracking().OrderByDescending(b => b.CreatedAt).ToListAsync(cancellationToken);
        var folder = BackupFolder();
        // Each record's file is checked on disk under the current backup folder, so changing the
        // configured folder marks older copies as missing.
        return records.Select(b => Dto(b, File.Exists(Path.Combine(folder, b.FileName)))).ToList();
    }

    /// <summary>Deletes a copy – its file and its record.</summary>
    public async Task DeleteBackupAsync(Guid id, string operatorName, CancellationToken cancellationToken)
    {
        await using var system = _systemDatabase.CreateContext();
        // A tracked load, so the Remove below deletes it.
        var row = await system.Backups.SingleOrDefaultAsync(b => b.Id == id, cancellationToken)
            ?? throw new NotFoundException("Backup", id);
        var file = Path.Combine(BackupFolder(), row.FileName);
        // A file that is already gone does not stop the record's removal.
        if (File.Exists(file)) File.Delete(file);
        system.Backups.Remove(row);
        await system.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("Copy {File} of the database {Key} deleted by {Operator}", row.FileName, row.DatabaseKey, operatorName);
    }

    /// <summary>
    /// Takes a database out of service (7.16d): it is no longer served, its data kept. ONE at a time;
    /// the default database is kept.
    /// </summary>
    public async Task ArchiveAsync(string key, string operatorName, CancellationToken cancellationToken)
    {
        // Marking as archived and removing from the catalog happen together under the lock.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            await using var system = _systemDatabase.CreateContext();
            // A tracked load, so setting the archive fields and saving updates the row.
            var row = await system.Databases.SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                ?? throw new NotFoundException("Database", key);
            // Archiving twice is refused.
            if (row.ArchivedAt is not null) throw new DomainException("database_archived", row.Name);
            // The default database cannot be archived.
            if (_catalog.Default.Key == key) throw new DomainException("database_default_kept", row.Name);

            row.ArchivedAt = _clock.GetUtcNow();
            row.ArchivedBy = operatorName;
            // Saved before the catalog removal. If the save fails, the database stays served.
            await system.SaveChangesAsync(cancellationToken);
            // The data stays on its server. Only the serving ends.
            if (_catalog.Find(key) is not null) _catalog.Remove(key);
            _states.Invalidate(key);
            _logger.LogWarning("Database {Key} ({Name}) archived by {Operator}", key, row.Name, operatorName);
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>Brings an archived database back: it is migrated and served again.</summary>
    public async Task RestoreArchivedAsync(string key, string operatorName, CancellationToken cancellationToken)
    {
        // Un-archiving runs under the lock, like archiving.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            await using var system = _systemDatabase.CreateContext();
            var row = await system.Databases.SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                ?? throw new NotFoundException("Database", key);
            // Only archived rows can be restored.
            if (row.ArchivedAt is null) throw new DomainException("database_not_archived", row.Name);

            // Bringing back a real database counts against the license's database limit. Test
            // installs are not counted.
            if (!row.IsTest) _limits?.EnsureCanAddDatabase();
            // Registered first, so the migration scope entered below can reach this database.
            _catalog.Add(_systemDatabase.Definition(row));
            try
            {
                // Migrate first, so the schema is current before it is served again.
                using (DatabaseScope.Enter(key))
                {
                    await using var migrate = _scopes.CreateAsyncScope();
                    await migrate.ServiceProvider.GetRequiredService<DatabaseMigrator>().MigrateAsync(cancellationToken);
                }
                // The archive fields are cleared only after a successful migration, so a failed
                // one leaves the row archived.
                row.ArchivedAt = null;
                row.ArchivedBy = null;
                await system.SaveChangesAsync(cancellationToken);
            }
            catch
            {
                // The catalog entry is removed again, so the row and the catalog agree that the
                // database is archived.
                _catalog.Remove(key); // a database whose migration failed is not served
                throw;
            }
            finally { _states.Invalidate(key); }
            // Logged as a warning with the operator's name.
            _logger.LogWarning("Database {Key} ({Name}) restored from the archive by {Operator}", key, row.Name, operatorName);
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Deletes a database: copies it into the backup folder first, then drops it from its server, removes
    /// its record and its company's own files. The default database is kept; confirmation by its key.
    /// </summary>
    public async Task<DatabaseBackupDto> DeleteAsync(string key, ConfirmDeletionRequest request, string operatorName, CancellationToken cancellationToken)
    {
        // The lock is taken before reading the row, so nothing else can change the database
        // between the checks and the drop.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            InstalledDatabase row;
            await using (var system = _systemDatabase.CreateContext())
            {
                row = await system.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                    ?? throw new NotFoundException("Database", key);
            }
            // The default database cannot be deleted.
            if (_catalog.Default.Key == key) throw new DomainException("database_default_kept", row.Name);
            // The typed confirmation must equal the key exactly.
            if (!string.Equals((request.Confirm ?? "").Trim(), key, StringComparison.Ordinal))
                throw new DomainException("database_delete_confirm", key);
            // The dump and the drop both need the row's server to be configured.
            if (!_systemDatabase.IsServer(row.Server)) throw new DomainException("database_server_unknown", row.Server);

            // The copy comes first. If it fails, nothing has been removed yet.
            var backup = await BackUpAsync(row, "database", operatorName, cancellationToken);
            if (_catalog.Find(key) is not null) _catalog.Remove(key);
            _states.Invalidate(key);
            // With rethrow set, a failed drop stops here, leaving the row and files in place while
            // the database is already out of service.
            await DropOnServerAsync(row.Server, row.DatabaseName, rethrow: true);
            await using (var system = _systemDatabase.CreateContext())
                await system.Databases.Where(d => d.Key == key).ExecuteDeleteAsync(cancellationToken);
            // The company's private files are removed after the row, with the default key passed
            // along.
            if (_files is not null) DiskFileStore.DeletePrivate(_files.Value.Root, key, _catalog.Default.Key);
            _logger.LogWarning("Database {Key} ({Name}, {Database}) deleted by {Operator}; copy {File}",
                key, row.Name, row.DatabaseName, operatorName, backup.FileName);
            // Returns the copy, so the operator sees which file holds the deleted database.
            return backup;
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>
    /// Deletes the data of a disabled plugin in a database: its schemas, its settings and secrets. Refused
    /// while the plugin is enabled, an enabled plugin depends on it or another schema refers to its
    /// tables. The database is copied first; confirmation by the plugin's id.
    /// </summary>
    public async Task<DatabaseBackupDto> DeletePluginDataAsync(string key, string pluginId, ConfirmDeletionRequest request, string operatorName, CancellationToken cancellationToken)
    {
        // Only databases in service can have plugin data removed.
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        // The plugin is matched case-insensitively among the loaded ones, then its canonical id is
        // used from here on.
        var plugin = (_plugins?.Loaded ?? []).FirstOrDefault(p => string.Equals(p.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotFoundException("Plugin", pluginId);
        pluginId = plugin.Manifest.Id;
        // The confirmation must match the canonical id exactly. For manifest id "Crm", typing
        // "crm" is refused.
        if (!string.Equals((request.Confirm ?? "").Trim(), pluginId, StringComparison.Ordinal))
            throw new DomainException("plugin_data_confirm", pluginId);
        var enabled = _states.EnabledIn(key);
        // An enabled plugin's data is never deleted.
        if (enabled.Contains(pluginId)) throw new DomainException("plugin_data_enabled", pluginId);
        // Lists the plugins enabled in this database that depend on this one. Any such plugin
        // blocks the deletion.
        var dependents = (_plugins?.Loaded ?? [])
            .Where(p => p.Manifest.Dependencies.Contains(pluginId, StringComparer.OrdinalIgnoreCase) && enabled.Contains(p.Manifest.Id))
            .Select(p => p.Manifest.Id)
            .ToList();
        if (dependents.Count > 0) throw new DomainException("plugin_data_dependents", string.Join(", ", dependents));

        // The probe scope is not entered on the database, because only registrations and ownership
        // are read from it.
        using var probe = _scopes.CreateScope();
        // Without a PluginOwnership service, nothing matches the plugin, so no settings or schemas
        // are found.
        var ownership = probe.ServiceProvider.GetService<PluginOwnership>();
        // Settings keys owned by the plugin, used later to delete its settings and secrets.
        var settingsKeys = probe.ServiceProvider.GetServices<PluginSettingsRegistration>()
            .Where(r => ownership?.OwnerOf(r) == pluginId)
            .Select(r => r.Key)
            .ToList();
        // DbContext types belong to the plugin when either the registration or the context type is
        // owned by it. Distinct avoids resolving one type twice.
        var contexts = probe.ServiceProvider.GetServices<PluginDbContextRegistration>()
            .Where(r => ownership?.OwnerOf(r) == pluginId || ownership?.OwnerOfType(r.ContextType) == pluginId)
            .Select(r => r.ContextType)
            .Distinct()
            .ToList();

        // The reference check, copy and drop run under the lock.
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            // SingleAsync throws if the served database has no row.
            InstalledDatabase row;
            await using (var system = _systemDatabase.CreateContext())
                row = await system.Databases.AsNoTracking().SingleAsync(d => d.Key == key, cancellationToken);

            var schemas = new List<string>();
            using (DatabaseScope.Enter(key))
            {
                // Each context is resolved in its own scope inside the database's scope, only to
                // read the schema it declares.
                foreach (var type in contexts)
                {
                    await using var scope = _scopes.CreateAsyncScope();
                    schemas.Add(((PluginDbContext)scope.ServiceProvider.GetRequiredService(type)).Schema);
                }
            }
            // Several contexts can share one schema. Each schema is checked and dropped once.
            schemas = schemas.Distinct(StringComparer.Ordinal).ToList();

            // Foreign keys from other schemas into the plugin's tables stop the deletion.
            await using (var connection = await _catalog.DataSource(key).OpenConnectionAsync(cancellationToken))
            await using (var references = new NpgsqlCommand(
                """
                SELECT DISTINCT src.nspname FROM pg_constraint c
                JOIN pg_class t ON t.oid = c.confrelid JOIN pg_namespace dst ON dst.oid = t.relnamespace
                JOIN pg_class s ON s.oid = c.conrelid JOIN pg_namespace src ON src.oid = s.relnamespace
                WHERE c.contype = 'f' AND dst.nspname = ANY(@schemas) AND NOT src.nspname = ANY(@schemas)
                """, connection))
            {
                // With no schemas, ANY over the empty array matches nothing, so nothing is
                // referenced and nothing is dropped below.
                references.Parameters.AddWithValue("schemas", schemas.ToArray());
                var referencing = new List<string>();
                await using (var reader = await references.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken)) referencing.Add(reader.GetString(0));
                }
                // The refusal names the schemas that hold foreign keys into the plugin's tables.
                if (referencing.Count > 0) throw new DomainException("plugin_data_referenced", string.Join(", ", referencing));
            }

            // The copy is made only after every refusal check, so refused calls leave no backup.
            // The reason "plugin:<id>" appears in the file name as "plugin-<id>".
            var backup = await BackUpAsync(row, "plugin:" + pluginId, operatorName, cancellationToken);
            await using (var connection = await _catalog.DataSource(key).OpenConnectionAsync(cancellationToken))
            {
                // All schemas are dropped in one transaction, so a failure leaves every one of
                // them in place.
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                foreach (var schema in schemas)
                {
                    // CASCADE also removes objects inside the schema that depend on it. The name's
                    // quotes are doubled.
                    await using var drop = new NpgsqlCommand($"DROP SCHEMA IF EXISTS \"{schema.Replace("\"", "\"\"")}\" CASCADE", connection, transaction);
                    await drop.ExecuteNonQueryAsync(cancellationToken);
                }
                await transaction.CommitAsync(cancellationToken);
            }

            using (DatabaseScope.Enter(key))
            {
                await using (var scope = _scopes.CreateAsyncScope())
                {
                    var core = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
                    // The plugin's secrets and settings are deleted by their settings keys.
                    await core.PluginSecrets.Where(s => settingsKeys.Contains(s.SettingsKey)).ExecuteDeleteAsync(cancellationToken);
                    await core.PluginSettings.Where(s => settingsKeys.Contains(s.Key)).ExecuteDeleteAsync(cancellationToken);
                    // The plugin's state row is set to disabled, or created disabled if missing,
                    // with a fresh timestamp.
                    var state = await core.PluginStates.FindAsync([pluginId], cancellationToken);
                    if (state is null)
                        core.PluginStates.Add(new PluginState { PluginId = pluginId, Enabled = false, UpdatedAt = _clock.GetUtcNow() });
                    else
                    {
                        state.Enabled = false;
                        state.UpdatedAt = _clock.GetUtcNow();
                    }
                    await core.SaveChangesAsync(cancellationToken);
                }
                await using (var scope = _scopes.CreateAsyncScope())
                {
                    // The migrator runs again on the database once the plugin's schemas are gone.
                    await scope.ServiceProvider.GetRequiredService<DatabaseMigrator>().MigrateAsync(cancellationToken);
                }
            }
            // Invalidated after all changes, so readers see the plugin as disabled.
            _states.Invalidate(key);
            _logger.LogWarning("Data of the plugin {Plugin} deleted in the database {Key} by {Operator} (schemas {Schemas}, settings {Settings}); copy {File}",
                pluginId, key, operatorName, schemas, settingsKeys, backup.FileName);
            return backup;
        }
        finally { OneAtATime.Release(); }
    }

    /// <summary>Dumps through the PostgreSQL tools, refusing when they are not available.</summary>
    private sealed class GuardedDumper : IDatabaseDumper
    {
        /// <summary>
        /// The tools used both to check availability and to dump.
        /// </summary>
        private readonly PostgresTools _tools;

        public GuardedDumper(PostgresTools tools)
        {
            _tools = tools;
        }

        /// <summary>
        /// Checks the tools against the same connection before each dump, so a missing tool gives
        /// database_backup_tools_missing instead of a failed or empty file.
        /// </summary>
        public async Task DumpAsync(string connectionString, string file, CancellationToken cancellationToken)
        {
            if (!(await _tools.CheckAsync(connectionString, cancellationToken)).DumpAvailable)
                throw new DomainException("database_backup_tools_missing");
            await _tools.DumpAsync(connectionString, file, cancellationToken);
        }
    }
}
