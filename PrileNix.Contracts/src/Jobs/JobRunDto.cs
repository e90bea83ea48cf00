/*
 * Immutable record of one job run: its trigger, status, attempt number, timestamps, summary and
 * log.
 */
namespace PrileNix.Contracts.Jobs;

/// <summary>
/// StartedAt and FinishedAt are nullable, so a run can carry QueuedAt alone.
/// </summary>
public sealed record JobRunDto(
    Guid Id,
    string JobKey,
    JobTrigger Trigger,
    JobRunStatus Status,
    int Attempt,
    DateTimeOffset QueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? Summary,
    string? Log);
