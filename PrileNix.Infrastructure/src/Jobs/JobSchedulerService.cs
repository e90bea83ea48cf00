using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Jobs;

/// <summary>
/// Right away and then on every tick it walks the served databases. In each one it
/// marks abandoned runs, lets it queue what is due where the <c>ScheduledJobs</c>
/// feature is on, and starts the queued runs.
/// </summary>
public sealed class JobSchedulerService(
    JobScheduler scheduler,
    DatabaseCatalog databases,
    IOptions<JobOptions> options,
    ILogger<JobSchedulerService> logger,
    LicenseService? license = null)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Value.Enabled)
        {
            logger.LogInformation("Job scheduler is disabled in this instance");
            return;
        }

        // Clamped to at least one second, because PeriodicTimer rejects a zero or negative period.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, options.Value.PollSeconds)));
        var readOnlyLogged = false;

        // A do-while loop makes the first pass run at once, before the first tick.
        do
        {
            if (license?.IsReadOnly == true)
            {
                if (!readOnlyLogged)
                {
                    logger.LogWarning("The licence is read only; scheduled jobs are paused");
                    readOnlyLogged = true;
                }
                // In a do-while, continue goes to the while condition, so a paused loop still
                // waits one tick each time rather than spinning.
                continue;
            }
            // Reset so that a later read-only period logs its warning again.
            readOnlyLogged = false;

            foreach (var definition in databases.All)
            {
                if (!databases.IsServed(definition.Key))
                {
                    continue;
                }
                using var _ = DatabaseScope.Enter(definition.Key);
                try
                {
                    await scheduler.MarkAbandonedAsync(stoppingToken);

                    if (definition.ScheduledJobs)
                    {
                        await scheduler.ScheduleDueAsync(stoppingToken);
                    }

                    await scheduler.StartQueuedAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation passes through and ends the loop. Any other failure only skips
                    // the rest of this database.
                    logger.LogError(ex, "Job scheduler iteration failed in database {Database}", definition.Key);
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // This cancels stoppingToken first, so no further runs are started during the wait below.
        await base.StopAsync(cancellationToken);

        // Give running jobs a moment to report their own status instead of being
        // abandoned on the next start-up.
        await Task.WhenAny(scheduler.WhenIdleAsync(), Task.Delay(TimeSpan.FromSeconds(10), cancellationToken));
    }
}

/// <summary>
/// Deletes <c>JobRun</c> history older than the requested age (default 30 days) from
/// the database in scope.
/// </summary>
public sealed class CleanupJobRunsJob(CoreDbContext db, TimeProvider clock) : IScheduledJob
{
    public const string Key = "core.cleanup-job-runs";

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // A missing or unparseable value means 30 days. Zero or a negative value becomes 1.
        var days = int.TryParse(context.Parameters.GetValueOrDefault("days"), out var parsed) ? Math.Max(1, parsed) : 30;
        var limit = clock.GetUtcNow().AddDays(-days);

        // Only finished runs are deleted.
        var deleted = await db.JobRuns.Where(r => r.FinishedAt != null && r.FinishedAt < limit).ExecuteDeleteAsync(cancellationToken);

        context.Log($"Deleted {deleted} run(s) finished before {limit:u}.");
        return JobResult.Success($"{deleted}");
    }
}
