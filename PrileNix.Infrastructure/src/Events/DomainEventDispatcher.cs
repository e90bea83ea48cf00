/*
 * Sends domain events to handlers taken from the service provider by closing a generic handler
 * interface over the event's runtime type and calling HandleAsync through reflection.
 * DispatchAsync awaits in-transaction handlers one by one and lets their exceptions reach the
 * caller. DispatchPostCommitAsync logs each handler's failure and goes on to the next handler. The
 * closed type and method for each interface and event type pair are cached in a static dictionary
 * that all instances share. Handlers are skipped when their type is reported unavailable.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Events;

// Handlers run inside the domain operation; their exceptions are not swallowed.
public sealed class DomainEventDispatcher(IServiceProvider services, ILogger<DomainEventDispatcher> logger, PluginAvailability? availability = null)
{
    /// <summary>
    /// The key is the open handler interface plus the concrete event type. The value is the closed
    /// interface and its HandleAsync method, so reflection runs once per pair.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type HandlerType, Type EventType), (Type HandlerType, MethodInfo Method)> Cache = new();

    public async Task DispatchAsync(IDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var (handlerType, method) = Resolve(typeof(IDomainEventHandler<>), domainEvent.GetType());
        // Services are requested by the closed interface type, for example
        // IDomainEventHandler<OrderPlaced>. The Available filter drops null entries and
        // unavailable plugin types as the loop enumerates.
        var handlers = services.GetServices(handlerType).Where(Available);
        foreach (var handler in handlers)
        {
            logger.LogDebug("Dispatching {Event} to {Handler}", domainEvent.GetType().Name, handler!.GetType().Name);
            // Handlers are awaited in the order the provider returns them. The first exception
            // stops the loop, so the remaining handlers never run.
            await InvokeAsync(method, handler, domainEvent, cancellationToken);
        }
    }

    // Runs once the work it reports on is committed. A failure is logged and
    // then swallowed: the event has already left the unit of work, so there is no
    // transaction left to abort.
    public async Task DispatchPostCommitAsync(IDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var (handlerType, method) = Resolve(typeof(IPostCommitEventHandler<>), domainEvent.GetType());
        var handlers = services.GetServices(handlerType).Where(Available);
        foreach (var handler in handlers)
        {
            try
            {
                // The catch below also catches OperationCanceledException, so cancellation is
                // logged like any other failure and the loop moves on to the next handler.
                await InvokeAsync(method, handler!, domainEvent, cancellationToken);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Post-commit handler {Handler} failed for {Event} {EventId}", handler!.GetType().Name, domainEvent.GetType().Name, domainEvent.EventId);
            }
        }
    }

    // A handler whose plugin version is not available never receives events.
    private bool Available(object? handler) => handler is not null && (availability?.IsTypeAvailable(handler.GetType()) ?? true);

    private static (Type HandlerType, MethodInfo Method) Resolve(Type openHandlerType, Type eventType) => Cache.GetOrAdd(
        (openHandlerType, eventType),
        static key =>
        {
            var handlerType = key.HandlerType.MakeGenericType(key.EventType);
            // Both open interfaces are looked up by the name HandleAsync, so each must expose a
            // public method with that name taking the event and a token.
            return (handlerType, handlerType.GetMethod(nameof(IDomainEventHandler<IDomainEvent>.HandleAsync))!);
        });

    private static async Task InvokeAsync(MethodInfo method, object handler, IDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        try
        {
            // A handler that throws synchronously surfaces as TargetInvocationException, while a
            // faulted returned task rethrows its own exception when awaited.
            await (Task)method.Invoke(handler, [domainEvent, cancellationToken])!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            // This rethrows the handler's real exception with its original stack trace, so callers
            // and the post-commit catch see the handler's exception type.
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
    }
}
