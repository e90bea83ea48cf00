/*
 * Runs as a hosted background loop: it first waits 30 seconds and asks BackupService to clean up
 * once, then calls its due-run method every 30 seconds until the host stops. Each call goes
 * through TryAsync, which logs and swallows failures so the loop keeps going. Cancellation from
 * shutdown passes through and ends ExecuteAsync quietly.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Executes the schedule of the copies of the installation.
/// </summary>
public sealed class BackupScheduler : BackgroundService
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

    private readonly BackupService backups;
    private readonly ILogger<BackupScheduler> logger;
    /// <summary>
    /// Holds the host's stopping token and is set at the start of ExecuteAsync, before any TryAsync
    /// call reads it, so TryAsync can tell a shutdown from any other cancellation.
    /// </summary>
    private CancellationToken stopping;

    public BackupScheduler(BackupService backups, ILogger<BackupScheduler> logger)
    {
        this.backups = backups;
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        stopping = stoppingToken;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

            await TryAsync(() => backups.CleanUpAsync(stoppingToken));

            while (!stoppingToken.IsCancellationRequested)
            {
                await TryAsync(() => backups.RunDueAsync(stoppingToken));
                await Task.Delay(Period, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // One failed attempt must not stop the schedule; the next occasion is 30 seconds away anyway
    private async Task TryAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !stopping.IsCancellationRequested)
        {
            logger.LogError(exception, "The schedule of the copies of the installation failed");
        }
    }
}
