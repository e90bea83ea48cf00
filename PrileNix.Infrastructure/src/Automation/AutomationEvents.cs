/*
 * Passes one automation event to each registered handler in turn, awaiting each before the next,
 * and skips any handler whose type the optional plugin availability reports as unavailable; with
 * no availability service every handler runs. A failing handler is logged and the rest still run.
 */
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Automation;

/// <summary>
/// Dispatches domain events to every registered <see cref="IAutomationHandler"/> whose plugin
/// is available.
/// </summary>
public sealed class AutomationEvents : IAutomationEvents
{
    private IEnumerable<IAutomationHandler> handlers;

    private ILogger<AutomationEvents> logger;

    private PluginAvailability? availability;

    public AutomationEvents(IEnumerable<IAutomationHandler> handlers, ILogger<AutomationEvents> logger,
        PluginAvailability? availability = null)
    {
        this.handlers = handlers;
        this.logger = logger;
        this.availability = availability;
    }

    public async Task RaiseAsync(AutomationEvent automationEvent, CancellationToken cancellationToken)
    {
        foreach (var handler in handlers.Where(h => availability?.IsTypeAvailable(h.GetType()) ?? true))
        {
            try
            {
                // Handlers run one after another, so an OperationCanceledException gets past the
                // filter below and stops the handlers that have not run yet.
                await handler.HandleAsync(automationEvent, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A single broken handler must not break the domain operation.
                logger.LogError(ex, "Automation handler {Handler} failed on {Source}",
                    handler.GetType().Name, automationEvent.Source);
            }
        }
    }
}
