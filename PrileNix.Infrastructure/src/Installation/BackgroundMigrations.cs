using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// The migrating of the databases off the starting server, one after another, every database on its own through the
/// write seal – so one unavailable database cannot put down the startup of the whole server and a long one does not
/// face inbound requests.
/// </summary>
public sealed class BackgroundMigrations : BackgroundService
{
    private readonly DatabaseCatalog _catalog;
    private readonly DatabaseStartup _startup;
    private readonly PluginStates _states;
    private readonly ILogger<BackgroundMigrations> _logger;
    /// <summary>
    /// Only ExecuteAsync reads. Because the channel is unbounded and never completed, TryWrite does
    /// not refuse a key.
    /// </summary>
    private readonly Channel<string> _queue =
        Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public BackgroundMigrations(DatabaseCatalog catalog, DatabaseStartup startup, PluginStates states,
        ILogger<BackgroundMigrations> logger)
    {
        _catalog = catalog;
        _startup = startup;
        _states = states;
        _logger = logger;
    }

    /// <summary>The database is marked migrating at once – before its migrating by the background, so on opening the
    /// company already no one connects to a database the current release does not know yet.</summary>
    public void Enqueue(string key)
    {
        // The mark is set before queuing, so the database is blocked from this moment. A key
        // queued twice is migrated twice.
        _catalog.SetUnavailable(key, DatabaseUnavailability.Migrating, null);
        _queue.Writer.TryWrite(key);
    }

    /// <summary>A repeated migrating of a database whose migrating failed – until it passes, the database serves
    /// no one again. A database whose migrating has not failed is refused.</summary>
    public void Retry(string key)
    {
        if (_catalog.Find(key) is null) throw new NotFoundException("Database", key);
        // A database that is available or still migrating is refused, so a retry cannot queue it
        // again.
        if (_catalog.Unavailable(key)?.Item1 != DatabaseUnavailability.MigrationFailed)
            throw new DomainException("database_migration_not_failed");
        Enqueue(key);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Keys are taken one at a time, so at most one database migrates at once.
        await foreach (var key in _queue.Reader.ReadAllAsync(stoppingToken))
            // A company removed since the enqueued migrating has no file to migrate any longer.
            if (_catalog.Find(key) is not null)
                await MigrateAsync(key, stoppingToken);
    }

    /// <summary>One database's migrating, its outcome recorded in the catalog.</summary>
    public async Task MigrateAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Migrations of the company database {Database} started", key);
            await _startup.PrepareAsync(key, migrate: true, cancellationToken);
            // Plugin states are dropped before the database is marked available again.
            _states.Invalidate(key);
            _catalog.SetAvailable(key);
            _logger.LogInformation("Migrations of the company database {Database} done", key);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The migrating failed – the company is not served until it is repeated.
            _catalog.SetUnavailable(key, DatabaseUnavailability.MigrationFailed, Short(ex.Message));
            _logger.LogError(ex, "Migration of the company database {Database} failed – the company is not served until the migration is repeated", key);
        }
    }

    /// <summary>The reason recorded for the company – cut to 500 characters.</summary>
    private static string Short(string? message) =>
        message is { Length: > 500 } ? message[..500] : message!;
}
