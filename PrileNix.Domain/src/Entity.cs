/*
 * Gives each entity a Guid.CreateVersion7 id at construction and lets aggregate roots queue domain
 * events until a caller drains them with DequeueDomainEvents.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Domain;

public abstract class Entity
{
    public Guid Id { get; protected set; } = Guid.CreateVersion7();
}

/// <summary>
/// Aggregatrot — den enda "ingången" till sitt klusters tillstånd.
/// </summary>
public abstract class AggregateRoot : Entity
{
    private readonly List<Contracts.Events.IDomainEvent> _domainEvents = [];
    public IReadOnlyCollection<Contracts.Events.IDomainEvent> DomainEvents => _domainEvents;

    protected void Raise(Contracts.Events.IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);

    public IReadOnlyList<Contracts.Events.IDomainEvent> DequeueDomainEvents()
    {
        // Copies to an array first, so the returned list keeps the events after Clear empties the
        // queue.
        var e = _domainEvents.ToArray();
        _domainEvents.Clear();
        return e;
    }
}
