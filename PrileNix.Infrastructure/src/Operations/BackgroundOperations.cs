using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Operations;

/// <summary>
///     It starts background operations — each one in its own service scope, in the database of the starting user.
///     The scope of the request is unreachable after the response, hence a new scope is created
///     in the background task and the database is entered again there.
/// </summary>
public sealed class BackgroundOperations(
    OperationRegistry registry,
    IOperationBroadcaster broadcaster,
    IServiceScopeFactory scopes,
    ICurrentDatabase database,
    ICurrentUser user,
    TimeProvider clock,
    ILogger<BackgroundOperations> logger,
    IHostApplicationLifetime? lifetime = null) : IBackgroundOperations
{
    /// <summary>The message key of an operation that failed unexpectedly — the detail goes to the log.</summary>
    public const string ErrorKey = "Operations.Error";

    public OperationDto Start(
        string kind,
        string titleKey,
        IReadOnlyList<string> titleArguments,
        Func<IServiceProvider, IOperationProgress, CancellationToken, Task<OperationResult>> work,
        string? single = null)
    {
        // Without a signed-in user the operation is filed under Guid.Empty, so every such start
        // shares one list.
        var userId = user.UserId ?? Guid.Empty;
        var databaseKey = database.Key;

        // A repeated start with the same marker returns the running operation; its work delegate
        // is not run.
        if (single is not null && registry.Running(databaseKey, userId, single) is { } running)
            return running.Operation;

        var handle = Create(kind, titleKey, titleArguments, single);

        // Fire and forget is the intention here: the background operation has to outlive the response
        // of the request that starts it. It is stopped only when the application stops.
        // The flow of the execution context is suppressed during the launch, so that the background task
        // does not inherit the context of the request.
        var stopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
        using (ExecutionContext.SuppressFlow())
            _ = Task.Run(async () =>
            {
                OperationResult result;
                try
                {
                    // The database is entered before the scope is created, so scoped services see
                    // it; disposal runs in reverse, so the scope goes first.
                    using var _ = DatabaseScope.Enter(databaseKey);
                    await using var scope = scopes.CreateAsyncScope();
                    // The token fires only when the application stops; without a registered
                    // lifetime it never fires.
                    result = await work(scope.ServiceProvider, handle, stopping);
                }
                catch (DomainException exception)
                {
                    // A domain code X becomes the key Error.X with its arguments, and nothing is
                    // logged.
                    result = OperationResult.Failed("Error." + exception.Code, exception.Arguments);
                }
                catch (Exception exception)
                {
                    // The detail of the failure is in the log — the operation carries only its key.
                    logger.LogError(exception, "Background operation {Kind} ({Id}) failed", kind, handle.Current.Id);
                    result = OperationResult.Failed(ErrorKey);
                }

                // Outside the try, so every way the work ends leads to exactly one Finish.
                handle.Finish(result);
            }, CancellationToken.None);

        // A snapshot taken right after creation, still Running; later changes reach the caller
        // only through the broadcaster or the registry.
        return handle.Current;
    }

    /// <summary>
    /// Nothing is run here: the caller does the work and must call Finish, or the entry stays
    /// Running and is never pruned or counted against the ceiling.
    /// </summary>
    public IOperationHandle Begin(string kind, string titleKey, IReadOnlyList<string> titleArguments)
        => Create(kind, titleKey, titleArguments, null);

    private Handle Create(string kind, string titleKey, IReadOnlyList<string> titleArguments, string? single)
    {
        var now = clock.GetUtcNow();
        var operation = new OperationDto(
            Guid.CreateVersion7(),
            kind,
            titleKey,
            titleArguments ?? [],
            OperationState.Running,
            null, [], null, null,
            now, null,
            null, [], null);

        var entry = new OperationRegistry.Entry(database.Key, user.UserId ?? Guid.Empty, single, operation);
        registry.Add(entry);

        var handle = new Handle(entry, broadcaster, clock, logger);
        // Forced, so listeners see a new operation whatever the throttle.
        handle.Publish(true);

        return handle;
    }

    /// <summary>
    ///     A running operation: it writes down its progress, and once finished it records how it ended.
    ///     The changes are sent without waiting; progress counts are throttled.
    /// </summary>
    private sealed class Handle(
        OperationRegistry.Entry entry,
        IOperationBroadcaster broadcaster,
        TimeProvider clock,
        ILogger logger) : IOperationHandle, IOperationProgress
    {
        /// <summary>
        /// A Count within 250 ms of the last send is stored but not sent; the next send carries it.
        /// </summary>
        private static readonly TimeSpan Throttle = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// MinValue lets the first unforced publish through.
        /// </summary>
        private DateTimeOffset _published = DateTimeOffset.MinValue;

        public OperationDto Current => entry.Operation;

        public void Step(string key, params object?[] arguments)
            => Change(o => o with
            {
                StepKey = key,
                StepArgs = OperationResult.Texts(arguments),
                Done = null,
                Total = null
            }, true);

        public void Count(int done, int? total = null)
            => Change(o => o with { Done = done, Total = total }, false);

        public void Finish(OperationResult result)
            => Change(o => o with
            {
                State = result.Success ? OperationState.Done : OperationState.Failed,
                FinishedAt = clock.GetUtcNow(),
                ResultKey = result.MessageKey,
                ResultArgs = result.Arguments,
                Link = result.Link
            }, true);

        private void Change(Func<OperationDto, OperationDto> change, bool force)
        {
            using (entry.Lock.EnterScope())
            {
                // After Finish every further change is dropped: a late Step or Count cannot reopen
                // the operation, and a second Finish is ignored.
                if (entry.Operation.State != OperationState.Running)
                    return;

                entry.Operation = change(entry.Operation);
            }

            // Sent outside the lock, so the broadcaster call never holds it.
            Publish(force);
        }

        public void Publish(bool force)
        {
            var now = clock.GetUtcNow();
            if (!force && now - _published < Throttle)
                return;

            _published = now;
            // Read once so the logged id belongs to the sent operation; it may already contain a
            // later change.
            var operation = entry.Operation;
            // Not awaited; a failed send is only logged and the operation goes on.
            broadcaster.ChangedAsync(entry.Database, entry.UserId, operation)
                .ContinueWith(
                    t => logger.LogWarning(t.Exception, "The change of operation {Id} was not sent", operation.Id),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
