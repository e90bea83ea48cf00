using PrileNix.Contracts.Operations;

namespace PrileNix.Infrastructure.Operations;

/// <summary>
/// Publishes the progress of an operation to its owner's connections.
/// </summary>
public interface IOperationBroadcaster
{
    /// <summary>Sends the operation's current state.</summary>
    Task ChangedAsync(string database, Guid userId, OperationDto operation);

    /// <summary>Tells the owner the operation is gone.</summary>
    Task RemovedAsync(string database, Guid userId, Guid operationId);
}
