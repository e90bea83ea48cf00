using PrileNix.Contracts.Operations;

namespace PrileNix.Infrastructure.Operations;

/// <summary>A broadcaster that sends nothing — the operations still run, only the notification of their change is empty.</summary>
public sealed class NullOperationBroadcaster : IOperationBroadcaster
{
    /// <summary>
    /// Completes at once, so the fault continuation in the handle never runs and nothing is logged.
    /// </summary>
    public Task ChangedAsync(string database, Guid userId, OperationDto operation)
        => Task.CompletedTask;

    public Task RemovedAsync(string database, Guid userId, Guid operationId)
        => Task.CompletedTask;
}
