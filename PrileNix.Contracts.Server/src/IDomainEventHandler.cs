namespace PrileNix.Contracts.Server;

/// <summary>
/// Handles a domain event inside the unit of work that raised it: its changes are saved with the
/// operation, and an exception stops the operation.
/// </summary>
public interface IDomainEventHandler<in TEvent> where TEvent : PrileNix.Contracts.Events.IDomainEvent
{
    Task HandleAsync(TEvent domainEvent, CancellationToken cancellationToken);
}
