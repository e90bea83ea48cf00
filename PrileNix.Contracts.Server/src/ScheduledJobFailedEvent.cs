using PrileNix.Contracts.Events;

namespace PrileNix.Contracts.Server;

/// <summary>Raised once a job run ends in <see cref="JobOutcome.Failed"/>.</summary>
/// <param name="JobKey">Registration key.</param>
/// <param name="RunId">The failing JobRun.</param>
/// <param name="Summary">The job's failure summary.</param>
public sealed record ScheduledJobFailedEvent(string JobKey, Guid RunId, string Summary) : DomainEvent;
