using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrileNix.Contracts.Branding;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// The system database: one per deployment, it holds the register of the installation's databases.
/// </summary>
/// <remarks>The connection string is named `System`; when it is not configured, the `Default` connection string is used with the database named by `System:Database`, or else its own database name with a `_system` suffix.</remarks>
public sealed class SystemDatabase(string connectionString, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>Connection string name of the system database.</summary>
    public const string Section = "System";

    /// <summary>Connection string name of the installation's default data server.</summary>
    public const string DefaultServer = "Default";

    /// <summary>Connection string name that grants permission to create and drop databases on each database server.</summary>
    public const string ProvisioningKey = "Provisioning";

    /// <summary>Connection string of the system database.</summary>
    public string ConnectionString { get; } = connectionString;

    /// <summary>Reads the system database connection string from configuration; without one, the `Default` string is used with its `Database` replaced.</summary>
    public static SystemDatabase FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var system = configuration.GetConnectionString(Section);
        // An empty System string counts as absent.
        if (!string.IsNullOrEmpty(system))
        {
            return new SystemDatabase(system, configuration);
        }
        var data = configuration.GetConnectionString(DefaultServer);
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new InvalidOperationException("Connection string 'Default' is not configured.");
        }
        // Precedence is System:Database when non-empty, else the Default database plus "_system"
        // (Database=crm gives crm_system), else prilenix_system.
        var builder = new NpgsqlConnectionStringBuilder(data)
        {
            Database = configuration["System:Database"] is { Length: > 0 } name ? name : (new NpgsqlConnectionStringBuilder(data).Database ?? "prilenix") + "_system",
        };
        return new SystemDatabase(builder.ConnectionString, configuration);
    }

    /// <summary>Creates the database context.</summary>
    public SystemDbContext CreateContext() => new(SystemDbContext.Options(ConnectionString));

    /// <summary>Connection string of a working database: the connection string of the server the database is on, with its database name.</summary>
    public string ConnectionStringOf(string server, string databaseName)
    {
        var connection = configuration.GetConnectionString(server);
        if (string.IsNullOrWhiteSpace(connection))
        {
            throw new InvalidOperationException($"Connection string '{server}' of a database server is not configured.");
        }
        // Only the database name is replaced; host, port and credentials come from the server's
        // string.
        return new NpgsqlConnectionStringBuilder(connection) { Database = databaseName }.ConnectionString;
    }

    /// <summary>
    /// Names of the connection strings of the installation's data servers, the `Default` one first.
    /// </summary>
    /// <remarks>Empty strings, the system database's own and the <c>Provisioning</c> strings are not servers.</remarks>
    public IReadOnlyList<string> Servers() =>
        configuration.GetSection("ConnectionStrings").GetChildren()
            .Where(c => !string.IsNullOrWhiteSpace(c.Value) && c.Key != Section && !c.Key.StartsWith(ProvisioningKey, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Key)
            .OrderBy(k => k != DefaultServer)
            .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Whether the name is a server of this installation.</summary>
    public bool IsServer(string server) => Servers().Contains(server, StringComparer.Ordinal);

    /// <summary>Host name of a server, with the port when it is not the default one — for telling servers apart without exposing the server's connection string.</summary>
    public string HostOf(string server)
    {
        var builder = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString(server) ?? "");
        // Port 0 (not set) and 5432 are omitted, giving "db1" versus "db1:5433".
        return builder.Port is 0 or 5432 ? builder.Host ?? "" : $"{builder.Host}:{builder.Port}";
    }

    /// <summary>The server's privileged connection string — the one with permission to create and drop its databases.</summary>
    public string ProvisioningConnectionOf(string server)
    {
        // The Default server uses "Provisioning" and any other server uses
        // "Provisioning_<server>", so "eu" gives "Provisioning_eu". Without one, the server's own
        // string is used. The database is always set to postgres, because PostgreSQL will not drop
        // the database a session is connected to.
        var connection = configuration.GetConnectionString(server == DefaultServer ? ProvisioningKey : $"{ProvisioningKey}_{server}");
        return new NpgsqlConnectionStringBuilder(
            connection is { Length: > 0 } grant ? grant : ConnectionStringOf(server, "postgres"))
        { Database = "postgres" }.ConnectionString;
    }

    /// <summary>Configuration definition of a working database, on the server, with the database name, test status, scheduled-tasks state, address, own mail sender, maintenance record and service access recorded in the registry.</summary>
    public DatabaseDefinition Definition(InstalledDatabase database) => new(
        database.Key, database.Name,
        ConnectionStringOf(database.Server, database.DatabaseName),
        database.IsTest || TrialMode.IsOn(configuration),
        database.ScheduledJobs && !TrialMode.IsOn(configuration),
        database.Server, database.TestEmail)
    { Address = database.Address, Maintenance = database.Maintenance, MaintenanceMessage = database.MaintenanceMessage, ServiceAccessUntil = database.ServiceAccessUntil };

    /// <summary>Loads the catalog of working databases; when the register is empty, the databases of the configuration are registered.</summary>
    public async Task<DatabaseCatalog> LoadCatalogAsync(
        Microsoft.Extensions.Logging.ILogger logger,
        TimeProvider clock,
        CancellationToken cancellationToken = default)
    {
        // The database is created before the context connects, and it is migrated before any query
        // touches its tables.
        await DatabaseCatalog.CreateIfMissingAsync(ConnectionString, logger, cancellationToken);
        await using var db = CreateContext();
        await db.Database.MigrateAsync(cancellationToken);

        // The configuration is read even when the register is filled, so entries it lacks can be
        // reported.
        var configured = EntriesFromConfiguration(configuration);
        // The configuration is imported only into an empty register. Once any row exists,
        // configured databases are never added, only reported below.
        if (!await db.Databases.AnyAsync(cancellationToken))
        {
            var now = clock.GetUtcNow();
            foreach (var entry in configured)
            {
                entry.CreatedAt = now;
                entry.CreatedBy = "configuration";
                db.Databases.Add(entry);
            }
            await db.SaveChangesAsync(cancellationToken);
            logger.LogInformation(
                "Databases moved from the configuration into the system database: {Databases}. The Databases section is not used any more.",
                configured.Select(d => d.Key));
        }
        else
        {
            var known = await db.Databases.Select(d => d.Key).ToListAsync(cancellationToken);
            var unregistered = configured.Select(d => d.Key).Except(known).ToList();
            // Without a Databases section the configured list holds only the single main entry, so
            // nothing is reported for it.
            if (unregistered.Count > 0 && configuration.GetSection("Databases").GetChildren().Any())
            {
                logger.LogWarning("Databases {Databases} of the configuration are not in the system database and are not used; add databases in the operator panel.", unregistered);
            }
        }

        // Archived databases are left out. CreatedAt and Key break ties in Position so the order
        // is stable.
        var entries = await db.Databases
            .AsNoTracking()
            .Where(d => d.ArchivedAt == null)
            .OrderBy(d => d.Position)
            .ThenBy(d => d.CreatedAt)
            .ThenBy(d => d.Key)
            .ToListAsync(cancellationToken);
        return new DatabaseCatalog(entries.Select(Definition).ToList());
    }

    /// <summary>Databases of the configuration; the `ConnectionStrings:Default` string is required and names the main database when there are none.</summary>
    /// <remarks>Each entry of `Databases` names its server (by default `Default`) and its `Database`. The older form — one full <c>ConnectionString</c> per database — is still read, provided it is on the same server.</remarks>
    public static List<InstalledDatabase> EntriesFromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var main = configuration.GetConnectionString(DefaultServer);
        var sections = configuration.GetSection("Databases").GetChildren().ToList();
        if (sections.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(main))
            {
                throw new InvalidOperationException("Connection string 'Default' is not configured.");
            }
            // In the single-database form the key is "main", the name is the brand's and the
            // database is the one named by Default.
            return [new InstalledDatabase { Key = "main", Name = BrandInfo.Find(configuration["Branding:Brand"]).Name, DatabaseName = DatabaseOf(main) }];
        }
        var result = new List<InstalledDatabase>();
        foreach (var section in sections)
        {
            // A missing Key stops the whole load, and Server falls back to Default.
            var key = section["Key"] ?? throw new InvalidOperationException("Every database needs a Key.");
            var server = section["Server"] is { Length: > 0 } named ? named : DefaultServer;
            var serverString = configuration.GetConnectionString(server);
            if (string.IsNullOrWhiteSpace(serverString))
            {
                throw new InvalidOperationException($"Database '{key}': connection string '{server}' is not configured.");
            }
            string databaseName;
            if (section["ConnectionString"] is { Length: > 0 } full)
            {
                var own = new NpgsqlConnectionStringBuilder(full);
                var reached = new NpgsqlConnectionStringBuilder(serverString);
                // The older full string is accepted only when its host (case-insensitive), port
                // and user name (case-sensitive) match the server's string. Only its database name
                // is kept; its password and other settings are ignored.
                if (!string.Equals(own.Host, reached.Host, StringComparison.OrdinalIgnoreCase) || own.Port != reached.Port || !string.Equals(own.Username, reached.Username, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException($"Database '{key}' is on another server: add 'ConnectionStrings:<name>' for it and set \"Server\": \"<name>\" with \"Database\" instead of ConnectionString.");
                }
                // A full string without a database falls back to the server's database.
                databaseName = own.Database ?? DatabaseOf(serverString);
            }
            else
            {
                databaseName = section["Database"] is { Length: > 0 } database ? database : DatabaseOf(serverString);
            }
            // Scheduled jobs default to the opposite of IsTest, and an explicit value wins.
            // Position is the entry's index in configuration order, starting at 0.
            var isTest = section.GetValue("IsTest", false);
            result.Add(new InstalledDatabase
            {
                Key = key,
                Name = section["Name"] is { Length: > 0 } name ? name : key,
                Server = server,
                DatabaseName = databaseName,
                IsTest = isTest,
                ScheduledJobs = section.GetValue("ScheduledJobs", !isTest),
                TestEmail = section["TestEmail"] is { Length: > 0 } email ? email.Trim() : null,
                Position = result.Count,
            });
        }
        return result;
    }

    private static string DatabaseOf(string connectionString) =>
        new NpgsqlConnectionStringBuilder(connectionString).Database
        ?? throw new InvalidOperationException("The connection string names no database.");
}
