using PrileNix.Contracts.Events;

namespace PrileNix.Tasks.Contracts;

/// <summary>
/// Published when a task is given to a person or a group.
/// </summary>
public sealed record TaskAssignedEvent(
    Guid TaskId,
    string Title,
    Guid? AssigneeUserId,
    Guid? AssigneeGroupId,
    Guid? ActorId,
    string By) : DomainEvent;
