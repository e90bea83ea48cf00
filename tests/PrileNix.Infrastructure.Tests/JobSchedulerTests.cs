/*
 * Tests the job scheduler and the admin save of a schedule over migrated databases whose time
 * comes from the fixture's settable clock. Each of the three classes declares its own class
 * fixture, so each gets its own database, shared by that class's tests. Rows are read in a fresh
 * scope with AsNoTracking, so each read sees what other scopes have committed.
 * EnsureSchedulesAsync runs before any schedule is read, because it is the call that gives the job
 * its schedule row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Jobs;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Tests;

/// <summary>
/// The scheduler over a migrated company database with the core jobs AddCorePersistence registers;
/// "core.license-expiry" runs at "0 8 * * *" in the default zone, Europe/Warsaw.
/// </summary>
public sealed class JobSchedulerTests : IClassFixture<MigratedDatabase>
{
    private const string Job = "core.license-expiry";
    private readonly MigratedDatabase _fixture;
    private readonly JobScheduler _scheduler;

    public JobSchedulerTests(MigratedDatabase fixture)
    {
        _fixture = fixture;
        _scheduler = fixture.Services.GetRequiredService<JobScheduler>();
    }

    /// <summary>
    /// Each call gets its own async scope, which is disposed afterwards, much as one request would
    /// be.
    /// </summary>
    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = _fixture.Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// SingleAsync also checks that the job has exactly one schedule row.
    /// </summary>
    private Task<JobSchedule> ScheduleAsync() => InScopeAsync(sp =>
        sp.GetRequiredService<CoreDbContext>().JobSchedules.AsNoTracking().SingleAsync(s => s.JobKey == Job));

    [Fact]
    public async Task Due_schedule_queues_one_run_and_moves_to_the_next_time_from_now()
    {
        // 10:00 UTC is 12:00 in Warsaw in summer (UTC+2), so today's 08:00 has passed and the next
        // run is 2 July at 08:00 local, which is 06:00 UTC.
        _fixture.Clock.Now = DateTimeOffset.Parse("2025-07-01T10:00:00Z");
        await _scheduler.EnsureSchedulesAsync(CancellationToken.None);
        var schedule = await ScheduleAsync();
        Assert.Equal("Europe/Warsaw", schedule.TimeZone);
        Assert.Equal(DateTimeOffset.Parse("2025-07-02T06:00:00Z"), schedule.NextRunAt);

        // Four mornings were missed: one run, and the next time counts from now.
        _fixture.Clock.Now = DateTimeOffset.Parse("2025-07-05T10:00:00Z");
        // A positive count means the pass queued runs.
        Assert.True(await _scheduler.ScheduleDueAsync(CancellationToken.None) > 0);
        // Counted from 5 July 12:00 local, the next 08:00 is 6 July, which is 06:00 UTC, and not
        // one of the missed mornings.
        Assert.Equal(DateTimeOffset.Parse("2025-07-06T06:00:00Z"), (await ScheduleAsync()).NextRunAt);
        // A second pass at the same time finds nothing due, because NextRunAt has moved on.
        Assert.Equal(0, await _scheduler.ScheduleDueAsync(CancellationToken.None));

        var runs = await InScopeAsync(sp => sp.GetRequiredService<CoreDbContext>().JobRuns.AsNoTracking()
            .Where(r => r.JobKey == Job).ToListAsync());
        // One queued run stands for all four missed mornings.
        var run = Assert.Single(runs);
        Assert.Equal((JobTrigger.Scheduled, JobRunStatus.Queued), (run.Trigger, run.Status));
    }
}

/// <summary>Saving a schedule as the jobs panel does (each case sets the whole schedule).</summary>
public sealed class JobScheduleSaveTests(MigratedDatabase fixture) : IClassFixture<MigratedDatabase>
{
    private const string Job = "core.license-expiry";
    private readonly MigratedDatabase _fixture = fixture;

    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = _fixture.Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    private Task<JobSchedule> ScheduleAsync() => InScopeAsync(sp =>
        sp.GetRequiredService<CoreDbContext>().JobSchedules.AsNoTracking().SingleAsync(s => s.JobKey == Job));

    /// <summary>
    /// The cases: 08:00 in New York (UTC−4 in summer) is 12:00 UTC, still on 5 July because the
    /// clock reads 06:00 there. A blank zone means Warsaw, and the Monday cron counts from Saturday
    /// 5 July to 7 July at 06:00 UTC. A disabled schedule has no next run. A four-field cron and an
    /// unknown zone are refused.
    /// </summary>
    [Theory]
    [InlineData("0 8 * * *", "America/New_York", true, null, "2025-07-05T12:00:00Z")]
    [InlineData(" 0 8 * * 1 ", "", true, null, "2025-07-07T06:00:00Z")]   // blank zone: the default one
    [InlineData("0 8 * * *", "Europe/Warsaw", false, null, null)]
    [InlineData("0 8 * *", "Europe/Warsaw", true, "job_invalid_cron", null)]
    [InlineData("0 8 * * *", "Europe/Nowhere", true, "job_invalid_time_zone", null)]
    public async Task Saved_schedule_is_checked_and_timed_in_its_zone(string cron, string zone, bool enabled, string? refused, string? next)
    {
        _fixture.Clock.Now = DateTimeOffset.Parse("2025-07-05T10:00:00Z");
        // Makes sure the schedule row exists, so `before` can be read.
        await _fixture.Services.GetRequiredService<JobScheduler>().EnsureSchedulesAsync(CancellationToken.None);
        var before = await ScheduleAsync();
        var request = new SaveJobScheduleRequest { Cron = cron, TimeZone = zone, Enabled = enabled };

        // As PUT /admin/jobs/{key}: the service inside the request's unit of work.
        var save = InScopeAsync(sp => sp.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
        {
            await sp.GetRequiredService<JobAdminService>().SaveAsync(Job, request, ct);
            // The 0 only gives the work a result for InScopeAsync.
            return 0;
        }));

        if (refused is not null)
        {
            // `save` is already running; ThrowsAsync awaits it and returns the DomainException,
            // whose code is checked.
            Assert.Equal(refused, (await Assert.ThrowsAsync<DomainException>(() => save)).Code);
            // A refused save leaves the stored schedule as it was, compared property by property.
            Assert.Equivalent(before, await ScheduleAsync());
            return;
        }
        await save;
        var schedule = await ScheduleAsync();
        // The cron is stored trimmed, together with the enabled flag.
        Assert.Equal((cron.Trim(), enabled), (schedule.Cron, schedule.Enabled));
        Assert.Equal(next is null ? null : DateTimeOffset.Parse(next), schedule.NextRunAt);
    }
}

/// <summary>Claiming queued runs of "core.cleanup-job-runs", a job whose runs must not overlap.</summary>
public sealed class JobClaimTests(MigratedDatabase fixture) : IClassFixture<MigratedDatabase>
{
    private const string Job = "core.cleanup-job-runs";
    private readonly MigratedDatabase _fixture = fixture;

    [Fact]
    public async Task Two_due_runs_of_a_job_that_must_not_overlap_start_one_at_a_time()
    {
        var scheduler = _fixture.Services.GetRequiredService<JobScheduler>();
        _fixture.Clock.Now = DateTimeOffset.Parse("2025-07-05T10:00:00Z");
        // A manual run and a retry, both due in the same pass.
        await scheduler.EnqueueAsync(Job, JobTrigger.Manual, null, CancellationToken.None);
        await scheduler.EnqueueAsync(Job, JobTrigger.Retry, null, CancellationToken.None, attempt: 2);

        // Two runs are queued, but only one of them is started in this pass.
        Assert.Single(await scheduler.StartQueuedAsync(CancellationToken.None));
        // Waits until the started run has finished.
        await scheduler.WhenIdleAsync();

        await using var scope = _fixture.Services.CreateAsyncScope();
        var statuses = await scope.ServiceProvider.GetRequiredService<CoreDbContext>().JobRuns.AsNoTracking()
            .Where(r => r.JobKey == Job).OrderBy(r => r.Status).Select(r => r.Status).ToListAsync();
        // One run has succeeded and the other is still queued.
        Assert.Equal([JobRunStatus.Queued, JobRunStatus.Succeeded], statuses);
    }
}
