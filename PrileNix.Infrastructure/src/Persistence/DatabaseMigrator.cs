using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Brings the schema to the model this build was compiled against — core
/// and every hosted plugin. Pending migrations are applied in order.
/// </summary>
public sealed class DatabaseMigrator(
    IServiceScopeFactory scopeFactory,
    IEnumerable<PluginDbContextRegistration> pluginContexts,
    ILogger<DatabaseMigrator> logger)
{
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        // Core first, then plugins in registration order. A failure stops the ones after it.
        await MigrateAsync(typeof(CoreDbContext), cancellationToken);
        foreach (var registration in pluginContexts)
            await MigrateAsync(registration.ContextType, cancellationToken);
    }

    /// <summary>Whether any context still has migrations this build has not applied.</summary>
    public async Task<bool> HasPendingAsync(CancellationToken cancellationToken = default)
    {
        // Each context gets its own scope. The check stops at the first context with pending
        // migrations.
        foreach (var contextType in pluginContexts.Select(static r => r.ContextType).Prepend(typeof(CoreDbContext)))
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var context = (DbContext)scope.ServiceProvider.GetRequiredService(contextType);
            if ((await context.Database.GetPendingMigrationsAsync(cancellationToken)).Any()) return true;
        }
        return false;
    }

    /// <summary>
    /// Migrations the database carries that this build does not know — the
    /// signature of a deployment being rolled back to an older build.
    /// Reported rather than reverted.
    /// </summary>
    public async Task<IReadOnlyList<string>> UnknownMigrationsAsync(CancellationToken cancellationToken = default)
    {
        var unknown = new List<string>();
        foreach (var contextType in pluginContexts.Select(static r => r.ContextType).Prepend(typeof(CoreDbContext)))
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var context = (DbContext)scope.ServiceProvider.GetRequiredService(contextType);
            var known = context.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
            IEnumerable<string> applied;
            // A missing history table or schema means nothing has been applied yet, so the context
            // has nothing to report.
            try { applied = await context.Database.GetAppliedMigrationsAsync(cancellationToken); }
            catch (PostgresException exception) when (exception.SqlState is PostgresErrorCodes.UndefinedTable or PostgresErrorCodes.InvalidSchemaName)
                { continue; }
            // Prefixed with the context, e.g. "CoreDbContext: AddInvoices", because names may
            // repeat across contexts.
            unknown.AddRange(applied.Where(m => !known.Contains(m)).Select(m => $"{contextType.Name}: {m}"));
        }
        return unknown;
    }

    private async Task MigrateAsync(Type contextType, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var context = (DbContext)scope.ServiceProvider.GetRequiredService(contextType);
        var pending = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
        // Checked first so that nothing is logged when the schema is already current.
        if (pending.Count is 0) return;

        logger.LogInformation("Applying {Count} migration(s) of {Context}: {Migrations}",
            pending.Count, contextType.Name, pending);
        await context.Database.MigrateAsync(cancellationToken);
    }
}
