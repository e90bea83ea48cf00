/*
 * Counts non-test databases from the catalog and active users by querying each of those databases
 * in turn. The Ensure methods compare these counts plus the requested addition against the license
 * maximum and throw a DomainException carrying that maximum. When the license or its limit is
 * null, no check runs.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>
/// Enforces <c>license.json</c> limits — the user count across all tenant databases and the database
/// count — at the operation that would cross them. A missing file is DEMO mode — no limits.
/// </summary>
public sealed class LicenseLimits
{
    private LicenseService licenseService;

    private DatabaseCatalog catalog;

    public LicenseLimits(LicenseService license, DatabaseCatalog databases)
    {
        licenseService = license;
        catalog = databases;
    }

    public int Databases => catalog.All.Count<DatabaseDefinition>(d => !d.IsTest);

    /// <summary>
    /// Users are counted separately in each non-test database and summed, and this runs on every
    /// call.
    /// </summary>
    public async Task<int> ActiveUsersAsync(CancellationToken cancellationToken = default)
    {
        var total = 0;
        foreach (var db in catalog.All.Where<DatabaseDefinition>(d => !d.IsTest))
        {
            // PostgreSQL codes 42P01 (undefined table) and 3F000 (invalid schema) are caught, so
            // such a database adds 0 and the loop continues.
            try
            {
                var connection = await catalog.DataSource(db.Key).OpenConnectionAsync(cancellationToken);
                await using (connection)
                {
                    var command = connection.CreateCommand();
                    await using (command)
                    {
                        // A user counts as active when it has no lockout end or that time has
                        // already passed.
                        command.CommandText = "SELECT count(*) FROM core.\"AspNetUsers\" WHERE \"LockoutEnd\" IS NULL OR \"LockoutEnd\" <= now()";
                        total += Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
                    }
                }
            }
            catch (PostgresException ex) when (ex.SqlState is "42P01" or "3F000")
            {
                /* база ещё не развёрнута — ей нечего считать */
            }
        }

        return total;
    }

    /// <summary>
    /// Checks only when MaxUsers is set and the key names a known non-test database. With max 10
    /// and 9 active users, count 2 gives 11 and throws.
    /// </summary>
    public async Task EnsureCanAddUsersAsync(string? databaseKey, int count = 1, CancellationToken cancellationToken = default)
    {
        var license = licenseService.License?.MaxUsers;
        var max = license ?? 0;
        var db = license.HasValue ? catalog.Find(databaseKey!) : null;
        if (db is not null && !db.IsTest && await ActiveUsersAsync(cancellationToken) + count > max)
        {
            throw new DomainException("license_limit_users", max);
        }
    }

    /// <summary>
    /// With MaxDatabases 3 and three non-test databases, 4 &gt; 3 throws; test databases never
    /// count.
    /// </summary>
    public void EnsureCanAddDatabase()
    {
        var max = licenseService.License?.MaxDatabases;
        if (max.HasValue && Databases + 1 > max.Value)
        {
            throw new DomainException("license_limit_databases", max.Value);
        }
    }
}
