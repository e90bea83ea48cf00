namespace PrileNix.Contracts.Events;

/// <summary>
/// A notification that something meaningful happened in the domain. Publish
/// after the owning unit of work has committed — subscribers observe the
/// committed state and can write independently through their own units.
/// <para>
/// Immutable by convention: an instance is a point-in-time fact. Treat
/// consumption and storage the same way — never mutate after publish.
/// </para>
/// <para>
/// Published through <c>IMediator</c>: <c>Send</c> for the single event
/// handler the producing service subscribes, <c>Publish</c> (via
/// <c>IEventBus</c>) for the whole fan-out.
/// </para>
/// </summary>
public interface IDomainEvent
{
    /// <summary>Unique per event occurrence — the idempotency key.</summary>
    Guid EventId { get; }

    /// <summary>When the domain fact occurred.</summary>
    DateTimeOffset OccurredAt { get; }
}
