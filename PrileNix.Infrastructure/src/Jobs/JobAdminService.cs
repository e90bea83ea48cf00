/*
 * Serves the job administration screens: listing jobs with their effective schedule and latest
 * run, saving schedule edits, queueing manual runs, reading run history and previewing cron
 * expressions. Listing, saving and history work from JobCatalog registrations, so keys outside the
 * catalogue are rejected or never shown. Stored JobSchedule rows override the registration
 * defaults, and the scheduler's EnsureSchedulesAsync is awaited before schedules are read or
 * edited. Cron and time-zone checks go through CronSchedule, the same code that computes
 * NextRunAt.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Jobs;

/// <summary>
/// Jobs administration API. Everything goes through the catalogue (known jobs), the
/// forms accept only valid cron expressions and the only way to trigger a job is
/// <see cref="RunNowAsync"/> - which queues a run.
/// </summary>
public sealed class JobAdminService
{
    private readonly CoreDbContext _db;
    private readonly JobCatalog _catalog;
    private readonly JobScheduler _scheduler;
    private readonly Microsoft.Extensions.Options.IOptions<JobOptions> _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This dependency is optional; when it is null, GetAsync treats every catalogued job as
    /// available.
    /// </summary>
    private readonly PrileNix.Infrastructure.Plugins.PluginAvailability? _availability;

    public JobAdminService(CoreDbContext db, JobCatalog catalog, JobScheduler scheduler,
        Microsoft.Extensions.Options.IOptions<JobOptions> options, TimeProvider clock,
        PrileNix.Infrastructure.Plugins.PluginAvailability? availability = null)
    {
        _db = db;
        _catalog = catalog;
        _scheduler = scheduler;
        _options = options;
        _clock = clock;
        _availability = availability;
    }

    public async Task<IReadOnlyList<JobDto>> GetAsync(CancellationToken cancellationToken)
    {
        await _scheduler.EnsureSchedulesAsync(cancellationToken);
        // Only jobs of enabled modules appear in the panel.
        var registrations = _catalog.All
            .Where(r => _availability?.IsAvailable(r) ?? true)
            .ToArray();
        var keys = registrations.Select(r => r.Key).ToArray();
        var schedules = await _db.JobSchedules.AsNoTracking()
            .Where(s => keys.Contains(s.JobKey))
            .ToDictionaryAsync(s => s.JobKey, cancellationToken);
        // Loads every run of the listed jobs, newest queued first, so the first match per key
        // below is that job's latest run.
        var lastRuns = await _db.JobRuns.AsNoTracking()
            .Where(r => keys.Contains(r.JobKey))
            .OrderByDescending(r => r.QueuedAt)
            .ToListAsync(cancellationToken);
        return registrations.Select(r =>
        {
            schedules.TryGetValue(r.Key, out var schedule);
            var last = lastRuns.FirstOrDefault(x => x.JobKey == r.Key);
            // Missing schedule fields fall back to the registration's cron and enabled flag and to
            // the configured default zone. A next run time is reported only when a stored schedule
            // is explicitly enabled. The timeout is truncated to whole seconds.
            return new JobDto(
                r.Key, r.TitleKey, r.DefaultCron,
                schedule?.Cron ?? r.DefaultCron,
                schedule?.TimeZone ?? _options.Value.DefaultTimeZone,
                schedule?.Enabled ?? r.EnabledByDefault,
                schedule?.Enabled == true ? schedule.NextRunAt : null,
                last is null ? null : ToDto(last, includeLog: false),
                (int)r.Timeout.TotalSeconds, r.AllowConcurrent, r.Retries,
                r.Parameters,
                ParameterValues.Normalize(r.Parameters, Read(schedule?.Parameters)));
        }).ToList();
    }

    public async Task SaveAsync(string key, SaveJobScheduleRequest request, CancellationToken cancellationToken)
    {
        var registration = _catalog.Find(key) ?? throw new NotFoundException("Job", key);
        // All validation happens before any database work, so a bad cron, zone or parameter leaves
        // the stored schedule untouched.
        if (!CronSchedule.TryParse(request.Cron, out _))
        {
            throw new DomainException("job_invalid_cron");
        }
        // A blank zone falls back to JobOptions.DefaultTimeZone. A supplied zone is trimmed, and
        // that trimmed id is both validated and stored.
        var zone = string.IsNullOrWhiteSpace(request.TimeZone)
            ? _options.Value.DefaultTimeZone
            : request.TimeZone.Trim();
        if (!CronSchedule.TryFindZone(zone, out _))
        {
            throw new DomainException("job_invalid_time_zone", zone);
        }
        // Only parameters the registration declares are checked, and empty values skip validation.
        // All failing keys are collected so that one error names them together, for example "a,
        // b".
        var invalid = registration.Parameters
            .Where(p => request.Parameters.TryGetValue(p.Key, out var v)
                && !string.IsNullOrEmpty(v) && !ParameterValues.IsValid(p, v))
            .Select(p => p.Key).ToList();
        if (invalid.Count > 0)
        {
            throw new DomainException("job_invalid_parameters", string.Join(", ", invalid));
        }

        await _scheduler.EnsureSchedulesAsync(cancellationToken);
        // Edits are applied to the entity tracked by the context; this method does not call
        // SaveChanges itself.
        var schedule = await _db.JobSchedules.FindAsync([key], cancellationToken)
            ?? throw new NotFoundException("Job", key);
        var now = _clock.GetUtcNow();
        schedule.Cron = request.Cron.Trim();
        schedule.TimeZone = zone;
        schedule.Enabled = request.Enabled;
        schedule.Parameters = System.Text.Json.JsonSerializer.Serialize(
            ParameterValues.Normalize(registration.Parameters, request.Parameters));
        // NextRunAt is recomputed from the saved cron and zone relative to now. It is cleared when
        // the schedule is disabled, and it is also null if no occurrence is found.
        schedule.NextRunAt = request.Enabled ? CronSchedule.Next(schedule.Cron, zone, now) : null;
        schedule.UpdatedAt = now;
    }

    public async Task<Guid> RunNowAsync(string key, Guid userId, CancellationToken cancellationToken)
    {
        // Manual run regardless of the disabled schedule: "run now" works even when
        // the schedule is switched off.
        return await _scheduler.EnqueueAsync(key, JobTrigger.Manual, userId, cancellationToken);
    }

    public async Task<IReadOnlyList<JobRunDto>> HistoryAsync(string key, int take, CancellationToken cancellationToken)
    {
        if (_catalog.Find(key) is null)
        {
            throw new NotFoundException("Job", key);
        }
        // take is clamped to 1..MaxHistory, so 0 returns one run and 500 returns 200. Unlike
        // GetAsync, each run includes its log.
        var runs = await _db.JobRuns.AsNoTracking()
            .Where(r => r.JobKey == key)
            .OrderByDescending(r => r.QueuedAt)
            .Take(Math.Clamp(take, 1, MaxHistory))
            .ToListAsync(cancellationToken);
        return runs.Select(r => ToDto(r, includeLog: true)).ToList();
    }

    /// <summary>Next runs for a cron expression, for the form. Valid=false = cron does not parse.</summary>
    public CronPreviewResponse Preview(string cron, string? timeZone)
    {
        // For example, with DefaultTimeZone left at Europe/Warsaw, "0 3 * * *" previews five daily
        // instants at 02:00 UTC in winter. An unknown zone also yields an invalid result with an
        // empty list rather than an exception.
        var zone = string.IsNullOrWhiteSpace(timeZone) ? _options.Value.DefaultTimeZone : timeZone;
        if (!CronSchedule.TryParse(cron, out _) || !CronSchedule.TryFindZone(zone, out _))
        {
            return new CronPreviewResponse(false, Array.Empty<DateTimeOffset>());
        }
        return new CronPreviewResponse(true, CronSchedule.NextOccurrences(cron, zone, _clock.GetUtcNow(), 5));
    }

    private static JobRunDto ToDto(JobRun run, bool includeLog) => new(
        run.Id, run.JobKey, run.Trigger, run.Status, run.Attempt,
        run.QueuedAt, run.StartedAt, run.FinishedAt, run.Summary,
        includeLog ? run.Log : null);

    /// <summary>
    /// Null or empty JSON means no stored parameters. Anything else is deserialized as a string
    /// map, and malformed JSON throws from the serializer.
    /// </summary>
    private static Dictionary<string, string>? Read(string? json)
        => string.IsNullOrEmpty(json)
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);

    private const int MaxHistory = 200;
}
