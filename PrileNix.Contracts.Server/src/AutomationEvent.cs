namespace PrileNix.Contracts.Server;

/// <summary>What happened: which source reported it, when, and the source's field values.</summary>
/// <param name="Source">The source that reported the event.</param>
/// <param name="At">When the event was observed.</param>
/// <param name="Fields">Field-key to value, in the same keys emitted as <see cref="AutomationSource.FieldKeys"/>.</param>
/// <param name="Links">Entities reachable from the event, such as its payment or customer.</param>
/// <param name="ThreadKey">Source-specific identity the event was announced under, such as a work task's branch; may be absent.</param>
public sealed record AutomationEvent
    (
        string Source,
        DateTimeOffset At,
        IReadOnlyDictionary<string, string> Fields,
        IReadOnlyList<AutomationLink> Links,
        string? ThreadKey = null
    );

/// <summary>A reference from an event to a related entity such as a payment or customer.</summary>
/// <param name="Kind">What the entity is, such as <c>payment</c> or <c>customer</c>.</param>
/// <param name="TargetId">The entity's identifier.</param>
/// <param name="Label">Human-readable name for logs and screens.</param>
public sealed record AutomationLink(string Kind, Guid TargetId, string Label);
