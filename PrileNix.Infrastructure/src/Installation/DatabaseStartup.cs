using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Forms;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Preparation of one company's database – migrations, the seeded roles and first user, the custom fields; runs at the
/// start of a server serving the company, after the migration off a re-installed server and on every access to the
/// company, existing or created, so that a database created at runtime is fully ready before anyone connects to it.
/// Everything inside the database scope of the company, the write seal allowing the changes.
/// </summary>
public sealed class DatabaseStartup
{
    private readonly IServiceScopeFactory _scopes;

    public DatabaseStartup(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    /// <summary>
    /// Preparation of one company's database, migrating it first when asked to; seeding then brings the final shape
    /// of the database.
    /// </summary>
    public async Task PrepareAsync(string key, bool migrate, CancellationToken cancellationToken)
    {
        // Both guards stay until the method ends, so migration and seeding both run inside the
        // company and with writes allowed.
        using var company = DatabaseScope.Enter(key);
        using var writable = WriteGuard.Allow();
        if (migrate)
        {
            // Migration gets its own service scope, which is disposed before seeding resolves
            // fresh services against the migrated schema.
            await using var migration = _scopes.CreateAsyncScope();
            await migration.ServiceProvider.GetRequiredService<DatabaseMigrator>().MigrateAsync(cancellationToken);
        }
        await using var scope = _scopes.CreateAsyncScope();
        // Seeding runs whether or not migration ran. Roles and the first user come before custom
        // fields.
        await scope.ServiceProvider.GetRequiredService<IdentitySeeder>().SeedAsync();
        await scope.ServiceProvider.GetRequiredService<CustomFieldProvisioner>().ProvisionAsync(cancellationToken);
    }
}
