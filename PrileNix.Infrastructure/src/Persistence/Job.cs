using PrileNix.Contracts.Jobs;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A cron expression for one background job and whether it is on.
/// <c>Cron</c> is evaluated in <c>TimeZone</c>.
/// </summary>
public sealed class JobSchedule
{
    public required string JobKey { get; set; }
    public required string Cron { get; set; }
    /// <summary>
    /// The zone Cron is read in; the same expression gives different instants in different zones.
    /// </summary>
    public required string TimeZone { get; set; }
    /// <summary>
    /// A new schedule is off unless Enabled is set.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>The next scheduled run, or <c>null</c> when none is scheduled.</summary>
    public DateTimeOffset? NextRunAt { get; set; }
    /// <summary>The job's own configuration as a JSON object.</summary>
    public string Parameters { get; set; } = "{}";
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One execution of a job: scheduled, run now, or a retry.</summary>
public sealed class JobRun
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string JobKey { get; set; }
    /// <summary>
    /// Trigger says whether the run was scheduled, started by hand, or is a retry.
    /// </summary>
    public JobTrigger Trigger { get; set; }
    public JobRunStatus Status { get; set; }
    /// <summary>When the run was added to the queue.</summary>
    public DateTimeOffset QueuedAt { get; set; }
    /// <summary>
    /// Earliest time a worker may claim this run.
    /// </summary>
    public DateTimeOffset NotBefore { get; set; }
    /// <summary>
    /// Null until recorded; a queued run has neither StartedAt nor FinishedAt.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    /// <summary>
    /// Refreshed while running; a running row whose heartbeat is too old belongs
    /// to a process that stopped.
    /// </summary>
    public DateTimeOffset? HeartbeatAt { get; set; }
    /// <summary>A human-readable one-liner, set when the run finishes.</summary>
    public string? Summary { get; set; }
    /// <summary>The captured log.</summary>
    public string? Log { get; set; }
    /// <summary>Null for a scheduled run.</summary>
    public Guid? TriggeredBy { get; set; }
    /// <summary>Which process executed the run.</summary>
    public string? Instance { get; set; }
    /// <summary>1 for the original execution.</summary>
    public int Attempt { get; set; } = 1;
}
