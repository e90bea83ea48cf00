/*
 * Enumerations of a job run's status and of what started it.
 */
namespace PrileNix.Contracts.Jobs;

public enum JobRunStatus { Queued, Running, Cancelling, Succeeded, Warning, Failed, Cancelled, TimedOut, Abandoned }

public enum JobTrigger { Scheduled, Manual, Retry }
