namespace PrileNix.Contracts.Events;

/// <summary>
/// Base for <see cref="IDomainEvent"/> records. Provides the immutable identity
/// and timing members. Records give value equality, so a consumed event can be
/// compared and hashed without extra plumbing.
/// Derived records declare their payload as positional parameters:
/// <c>record FooSaved(Guid Id) : DomainEvent;</c>.
/// </summary>
public abstract record DomainEvent : IDomainEvent
{
    /// <summary>
    /// Version 7 ids embed a millisecond timestamp; init lets a rehydrated event keep its stored
    /// id.
    /// </summary>
    public Guid EventId { get; init; } = Guid.CreateVersion7();
    /// <summary>
    /// Always UTC, offset zero.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
