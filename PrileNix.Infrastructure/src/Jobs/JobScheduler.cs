namespace PrileNix.Infrastructure.Jobs;

using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure.Events;
using PrileNix.Infrastructure.Persistence;

/// <summary>
/// Runs jobs by schedules and on demand without a new messaging technology: the backlog is the
/// <c>core.job_runs</c> table and competition between instances is <c>FOR UPDATE SKIP LOCKED</c>.
/// </summary>
public sealed class JobScheduler(IServiceScopeFactory scopes, JobCatalog catalog, IOptions<JobOptions> options, TimeProvider clock, ILogger<JobScheduler> logger)
{
    /// <summary>The instance identity recorded on a claimed run, useful when several instances share one database.</summary>
    private static readonly string Instance = $"{Environment.MachineName}:{Environment.ProcessId}";

    /// <summary>
    /// This holds only runs started by this process, keyed by run id. Other instances keep their
    /// own.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _running = new();

    private readonly JobOptions _options = options.Value;

    /// <summary>How many runs are executing right now. Exposed for a health indicator and for tests.</summary>
    public int RunningCount => _running.Count;

    /// <summary>
    /// Adds a schedule row for every registration that has none, with the registration's defaults. Rows are never
    /// updated or removed here: the cron, the enabled flag and the parameters are operational fields the administrator
    /// has changed since, and the next run time belongs to whoever changes the cron, not to every startup.
    /// </summary>
    public async Task EnsureSchedulesAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        await EnsureSchedulesAsync(scope.ServiceProvider.GetRequiredService<CoreDbContext>(), cancellationToken);
    }

    /// <summary>
    /// Creates a run and enqueues it. Manual runs go through the same queue as scheduled ones, so they survive a
    /// restart and are visible in the same history. If the same job is already queued and must not run twice at once,
    /// the run is not enqueued and the queued run's identifier is returned; retries are always enqueued.
    /// </summary>
    public async Task<Guid> EnqueueAsync(string jobKey, JobTrigger trigger, Guid? userId, CancellationToken cancellationToken, int attempt = 1, DateTimeOffset? notBefore = null)
    {
        var registration = catalog.Find(jobKey) ?? throw new NotFoundException("Job", jobKey);
        await using var scope = scopes.CreateAsyncScope();
        // A job can be registered yet unavailable in this scope's services. Both cases raise the
        // same NotFoundException.
        if (!catalog.AvailableKeys(scope.ServiceProvider).Contains(jobKey)) throw new NotFoundException("Job", jobKey);
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        if (!registration.AllowConcurrent && trigger != JobTrigger.Retry)
        {
            // Only Queued runs count here. A Running run does not stop a new one from being queued
            // behind it.
            var existing = await db.JobRuns.Where(r => r.JobKey == jobKey && r.Status == JobRunStatus.Queued).Select(r => (Guid?)r.Id).FirstOrDefaultAsync(cancellationToken);
            if (existing is { } id) return id;
        }
        var now = clock.GetUtcNow();
        var run = new JobRun
        {
            JobKey = jobKey,
            Trigger = trigger,
            Status = JobRunStatus.Queued,
            Attempt = attempt,
            QueuedAt = now,
            NotBefore = notBefore ?? now,
            TriggeredBy = userId,
        };
        db.JobRuns.Add(run);
        await db.SaveChangesAsync(cancellationToken);
        return run.Id;
    }

    /// <summary>
    /// Makes due schedules queued (next run time in the past, enabled flag on, no active run unless the job allows
    /// several) and advances their next run time. The row is locked while it is read and advanced, so two instances
    /// never queue the same run twice. Returns how many runs were queued.
    /// </summary>
    public async Task<int> ScheduleDueAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        // New registrations get their rows before the due query runs, outside the locking
        // transaction.
        await EnsureSchedulesAsync(db, cancellationToken);
        return await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
        {
            var now = clock.GetUtcNow();
            var keys = catalog.AvailableKeys(scope.ServiceProvider);
            var due = await db.JobSchedules.FromSql($"""
                SELECT * FROM core.job_schedules
                WHERE "Enabled" = true AND "NextRunAt" <= {now} AND "JobKey" = ANY({keys})
                ORDER BY "NextRunAt"
                FOR UPDATE SKIP LOCKED
                """).ToListAsync(ct);
            var queued = 0;
            foreach (var schedule in due)
            {
                // NextRunAt is left unchanged, so the schedule stays due and is checked again on
                // every pass.
                if (!catalog.Find(schedule.JobKey).AllowConcurrent && await HasActiveRunAsync(db, schedule.JobKey, ct))
                    continue; // will be picked up once the current run is over
                db.JobRuns.Add(new JobRun { JobKey = schedule.JobKey, Trigger = JobTrigger.Scheduled, Status = JobRunStatus.Queued, Attempt = 1, QueuedAt = now, NotBefore = now });
                // The next time is computed from now, not from the old NextRunAt. Several missed
                // occurrences therefore produce a single run.
                schedule.NextRunAt = CronSchedule.Next(schedule.Cron, schedule.TimeZone, now);
                schedule.UpdatedAt = now;
                queued++;
            }
            return queued;
        }, cancellationToken);
    }

    /// <summary>
    /// Claims runs that are due, within the configured degree of parallelism for this process, and starts executing
    /// them. The claim is one transaction: the row is locked, marked Running, and stays locked through that commit,
    /// so every other instance sees it as taken and skips to the next row. Returns the tasks started.
    /// </summary>
    public async Task<IReadOnlyList<Task>> StartQueuedAsync(CancellationToken stopping)
    {
        // The limit is per process and counts only this process's runs. For example, with
        // MaxConcurrentRuns 4 and 3 running, at most 1 row is claimed.
        var free = _options.MaxConcurrentRuns - _running.Count;
        if (free <= 0) return [];
        List<JobRun> claimed;
        await using (var scope = scopes.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
            claimed = await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
            {
                var now = clock.GetUtcNow();
                var keys = catalog.AvailableKeys(scope.ServiceProvider);
                // Jobs this installation does not know about are deliberately left out: another instance with the
                // same deployment may serve them, and leaving the row unlocked here lets that one pick it up.
                var due = await db.JobRuns.FromSql($"""
                    SELECT * FROM core.job_runs
                    WHERE "Status" = 'Queued' AND "NotBefore" <= {now} AND "JobKey" = ANY({keys})
                    ORDER BY "QueuedAt"
                    LIMIT {free}
                    FOR UPDATE SKIP LOCKED
                    """).ToListAsync(ct);
                var result = new List<JobRun>();
                foreach (var run in due)
                {
                    // Skipped rows are not changed, so they stay Queued and become unlocked at
                    // commit, ready for a later pass.
                    if (!catalog.Find(run.JobKey).AllowConcurrent && (result.Any(r => r.JobKey == run.JobKey) || await db.JobRuns.AnyAsync(r => r.JobKey == run.JobKey && r.Status == JobRunStatus.Running, ct))) continue;
                    run.Status = JobRunStatus.Running;
                    run.StartedAt = now;
                    run.HeartbeatAt = now;
                    run.Instance = Instance;
                    result.Add(run);
                }
                return result;
            }, stopping);
        }
        var started = new List<Task>();
        foreach (var run in claimed)
        {
            // CancellationToken.None ensures the task always starts once a row has been claimed. A
            // cancelled start would leave the row Running with nothing executing, and nothing
            // would write its final state. ExecuteAsync reacts to stopping itself.
            var task = Task.Run(() => ExecuteAsync(run, stopping), CancellationToken.None);
            _running[run.Id] = task;
            // The entry is added before the continuation is attached. A run that finishes
            // instantly is therefore still removed afterwards, whether it succeeded, failed or
            // faulted.
            _ = task.ContinueWith(_ => _running.TryRemove(run.Id, out _), TaskScheduler.Default);
            started.Add(task);
        }
        return started;
    }

    /// <summary>
    /// Marks Running runs whose heartbeat stopped as Abandoned. A run that was not executed to completion must be
    /// visibly different from one that failed during execution, so that on-failure notifications are not mistaken for
    /// a process crash. Returns how many runs were marked.
    /// </summary>
    public async Task<int> MarkAbandonedAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        var now = clock.GetUtcNow();
        // For example, with StaleAfterSeconds 120, a Running run whose last heartbeat is older
        // than two minutes is marked. This value must exceed the heartbeat interval, or live runs
        // get marked.
        var limit = now.AddSeconds(-_options.StaleAfterSeconds);
        return await db.JobRuns
            .Where(r => r.Status == JobRunStatus.Running && r.HeartbeatAt < limit)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, JobRunStatus.Abandoned)
                .SetProperty(r => r.FinishedAt, now)
                .SetProperty(r => r.Summary, "No heartbeat - the process running the job stopped."), cancellationToken);
    }

    /// <summary>Waits until everything currently executing has finished. Used on shutdown and by tests.</summary>
    public Task WhenIdleAsync() => Task.WhenAll(_running.Values);

    /// <summary>
    /// The shell of one run: it owns the timeout, the heartbeat, the log, and writes the final state. Everything that
    /// makes the job do something lives in <see cref="IScheduledJob"/>.
    /// </summary>
    private async Task ExecuteAsync(JobRun run, CancellationToken stopping)
    {
        var registration = catalog.Find(run.JobKey);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeout.CancelAfter(registration.Timeout);
        // Parameters are read from the schedule row at every run start, so an edit applies to the
        // next run.
        IReadOnlyDictionary<string, string> parameters;
        try
        {
            parameters = await LoadParametersAsync(registration, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Job {Job} run {Run} failed", run.JobKey, run.Id);
            await FinishAsync(run, registration, JobRunStatus.Failed, ex.Message, ex.ToString());
            return;
        }
        var context = new JobContext(run.Id, run.JobKey, run.Trigger == JobTrigger.Manual, run.Attempt, parameters);
        using var heartbeat = new CancellationTokenSource();
        var heartbeatTask = HeartbeatAsync(run.Id, heartbeat.Token);
        using var loggingScope = logger.BeginScope(new Dictionary<string, object?> { ["JobRunId"] = run.Id });

        JobRunStatus status;
        string? summary;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var result = await ((IScheduledJob)scope.ServiceProvider.GetRequiredService(registration.JobType)).ExecuteAsync(context, timeout.Token);
            // Any outcome other than Succeeded or Warning is recorded as Failed.
            status = result.Outcome switch { JobOutcome.Succeeded => JobRunStatus.Succeeded, JobOutcome.Warning => JobRunStatus.Warning, _ => JobRunStatus.Failed };
            summary = result.Summary;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !stopping.IsCancellationRequested)
        {
            status = JobRunStatus.TimedOut;
            summary = $"Timed out after {registration.Timeout}.";
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            status = JobRunStatus.Abandoned;
            summary = "Stopped together with the application.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Job {Job} run {Run} failed", run.JobKey, run.Id);
            // The exception text also goes into the run's own log, which is stored on the row.
            context.Log(ex.ToString());
            status = JobRunStatus.Failed;
            summary = ex.Message;
        }
        finally
        {
            // The heartbeat is stopped and awaited before the final state is written, so no
            // heartbeat update overlaps FinishAsync. HeartbeatAsync swallows its own errors, so
            // this await does not throw.
            await heartbeat.CancelAsync();
            await heartbeatTask;
        }

        // This is called without a token, so the final state is written even while the application
        // is stopping.
        await FinishAsync(run, registration, status, summary, context.LogText);
    }

    /// <summary>Writes the final state of the run and decides whether a retry is queued and whether failure is announced.</summary>
    private async Task FinishAsync(JobRun run, ScheduledJobRegistration registration, JobRunStatus status, string? summary, string log)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        var now = clock.GetUtcNow();
        // For example, a 620-character summary keeps its first 500 characters. The log text is
        // stored whole.
        var shortSummary = summary is { Length: > 500 } text ? text[..500] : summary;
        await db.JobRuns.Where(r => r.Id == run.Id).ExecuteUpdateAsync(s => s
            .SetProperty(r => r.Status, status)
            .SetProperty(r => r.FinishedAt, now)
            .SetProperty(r => r.Summary, shortSummary)
            .SetProperty(r => r.Log, log));
        logger.LogInformation("Job {Job} run {Run} finished: {Status} {Summary}", run.JobKey, run.Id, status, shortSummary);
        // Succeeded and Abandoned runs are not written to the system log.
        if (status is JobRunStatus.Warning or JobRunStatus.Failed or JobRunStatus.TimedOut)
            scope.ServiceProvider.GetRequiredService<ISystemLog>().Write(new SystemLogEvent(
                status == JobRunStatus.Warning ? SystemLogLevel.Warning : SystemLogLevel.Error,
                "core.jobs", status == JobRunStatus.Warning ? "Log.core.job_warning" : "Log.core.job_failed",
                [registration.Key, shortSummary ?? status.ToString()])
            {
                Link = "admin/jobs", Properties = new Dictionary<string, object?> { ["JobRunId"] = run.Id, ["Attempt"] = run.Attempt, ["Status"] = status },
            });
        // Abandoned runs, including those stopped on shutdown, are neither retried nor announced.
        if (status is JobRunStatus.Failed or JobRunStatus.TimedOut)
        {
            // Attempt counts from 1. With Retries = 2, attempts 1 and 2 queue a retry, and attempt
            // 3 raises the failure event, for 3 runs in total. The Retry trigger bypasses the
            // duplicate check in EnqueueAsync, and NotBefore delays it by RetryDelay.
            if (run.Attempt <= registration.Retries)
                await EnqueueAsync(run.JobKey, JobTrigger.Retry, run.TriggeredBy, CancellationToken.None, run.Attempt + 1, now + registration.RetryDelay);
            else
                await scope.ServiceProvider.GetRequiredService<DomainEventDispatcher>().DispatchPostCommitAsync(new ScheduledJobFailedEvent(run.JobKey, run.Id, shortSummary), CancellationToken.None);
        }
    }

    /// <summary>Refreshes <c>HeartbeatAt</c> while the job runs; Abandoned marking depends only on this column.</summary>
    private async Task HeartbeatAsync(Guid runId, CancellationToken cancellationToken)
    {
        try
        {
            // Zero or negative settings are raised to 1 second, because PeriodicTimer needs a
            // positive period. The first write comes one period after the claim, which already set
            // HeartbeatAt.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _options.HeartbeatSeconds)), clock);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await using var scope = scopes.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
                var now = clock.GetUtcNow();
                await db.JobRuns.Where(r => r.Id == runId).ExecuteUpdateAsync(s => s.SetProperty(r => r.HeartbeatAt, now), cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // After an error the loop ends but the job keeps running. Its row may later be marked
            // Abandoned.
            logger.LogWarning(ex, "Heartbeat of job run {Run} failed", runId);
        }
    }

    private async Task<IReadOnlyDictionary<string, string>> LoadParametersAsync(ScheduledJobRegistration registration, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var stored = await scope.ServiceProvider.GetRequiredService<CoreDbContext>().JobSchedules
            .Where(s => s.JobKey == registration.Key).Select(s => s.Parameters).FirstOrDefaultAsync(cancellationToken);
        // A missing parameters column yields null, which Normalize turns into the registration's
        // defaults.
        var values = stored is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stored);
        return ParameterValues.Normalize(registration.Parameters, values);
    }

    /// <summary>Adds a schedule row for every registration that has none, with the registration's defaults.</summary>
    private async Task EnsureSchedulesAsync(CoreDbContext db, CancellationToken cancellationToken)
    {
        var existing = await db.JobSchedules.Select(s => s.JobKey).ToListAsync(cancellationToken);
        var now = clock.GetUtcNow();
        foreach (var registration in catalog.All.Where(r => !existing.Contains(r.Key)))
        {
            var timeZone = _options.DefaultTimeZone;
            // Rows disabled by default get no NextRunAt, so they never match the due query until
            // someone enables them.
            DateTimeOffset? next = registration.EnabledByDefault ? CronSchedule.Next(registration.DefaultCron, timeZone, now) : null;
            var parameters = JsonSerializer.Serialize(ParameterValues.Normalize(registration.Parameters, null));
            // ON CONFLICT makes concurrent startups inserting the same key harmless. The
            // existing-key list only avoids needless inserts.
            await db.Database.ExecuteSqlAsync($"""
                INSERT INTO core.job_schedules ("JobKey", "Cron", "TimeZone", "Enabled", "Parameters", "NextRunAt", "UpdatedAt")
                VALUES ({registration.Key}, {registration.DefaultCron}, {timeZone}, {registration.EnabledByDefault}, CAST({parameters} AS jsonb), {next}, {now})
                ON CONFLICT ("JobKey") DO NOTHING
                """, cancellationToken);
        }
    }

    private static Task<bool> HasActiveRunAsync(CoreDbContext db, string jobKey, CancellationToken cancellationToken)
        => db.JobRuns.AnyAsync(r => r.JobKey == jobKey && (r.Status == JobRunStatus.Queued || r.Status == JobRunStatus.Running), cancellationToken);
}
