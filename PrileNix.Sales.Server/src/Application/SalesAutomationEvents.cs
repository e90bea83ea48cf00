/*
 * Sales facts are turned into automation events after they commit. Each handler reloads the
 * current order or document and raises an event carrying string fields, typed links and, where an
 * order is known, a thread key built from that order's id. Confirmed-order and expired-reservation
 * events share one builder and differ only in their source name. Document events are built
 * separately: they add the order number and attach customer and order links only when the document
 * has them. A handler raises nothing when its lookup returns null.
 */
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

internal static class SalesAutomationEvent
{
    /// <summary>
    /// The thread comes from SalesAutomation.OrderThread(order.Id), the same call the document
    /// handler uses for documents tied to an order. A missing tax id becomes an empty string, so
    /// every field is always present.
    /// </summary>
    public static AutomationEvent Order(string source, SalesOrderSnapshot order, DateTimeOffset at) => new(
        source,
        at,
        new Dictionary<string, string>
        {
            ["subject"] = order.Number + " – " + order.CustomerName,
            ["number"] = order.Number,
            ["customer"] = order.CustomerName,
            ["customerTaxId"] = order.CustomerTaxId ?? "",
            ["gross"] = SalesAutomation.Amount(order.GrossTotal),
        },
        [new AutomationLink("sales.order", order.Id, order.Number), new AutomationLink("customer", order.CustomerId, order.CustomerName)],
        SalesAutomation.OrderThread(order.Id));
}

internal sealed class OrderConfirmedAutomation(ISalesOrderLookup orders, IAutomationEvents automation) : IPostCommitEventHandler<SalesOrderConfirmedEvent>
{
    public async Task HandleAsync(SalesOrderConfirmedEvent confirmed, CancellationToken cancellationToken)
    {
        var order = await orders.GetAsync(confirmed.OrderId, cancellationToken);
        // The handler runs after commit and rereads the order, so a null result means there is
        // nothing to describe; it is skipped silently.
        if (order is not null)
        {
            await automation.RaiseAsync(SalesAutomationEvent.Order("sales.order.confirmed", order, confirmed.OccurredAt), cancellationToken);
        }
    }
}

internal sealed class ReservationExpiredAutomation(ISalesOrderLookup orders, IAutomationEvents automation) : IPostCommitEventHandler<SalesOrderReservationExpiredEvent>
{
    public async Task HandleAsync(SalesOrderReservationExpiredEvent expired, CancellationToken cancellationToken)
    {
        var order = await orders.GetAsync(expired.OrderId, cancellationToken);
        if (order is not null)
        {
            await automation.RaiseAsync(SalesAutomationEvent.Order("sales.order.reservation-expired", order, expired.OccurredAt), cancellationToken);
        }
    }
}

internal sealed class DocumentIssuedAutomation(ISalesDocumentReader documents, IAutomationEvents automation) : IPostCommitEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        // An imported number is the plugin's own write-back to the legacy ERP: re-announcing it as a new
        // fact would loop the two systems. Outbound is signalled with native documents only.
        if (issued.Imported || await documents.GetAsync(issued.DocumentId, cancellationToken) is not { } document)
        {
            return;
        }

        // The document link always comes first. The customer and order links follow only when
        // their ids are set, so the list holds one to three entries.
        var links = new List<AutomationLink> { new("sales.document", document.Id, document.Number) };
        if (document.CustomerId is { } customerId)
        {
            links.Add(new AutomationLink("customer", customerId, document.CustomerName));
        }

        if (document.OrderId is { } orderId)
        {
            // A linked order without a number still gets a link, with an empty label.
            links.Add(new AutomationLink("sales.order", orderId, document.OrderNumber ?? ""));
        }

        // A document with no order gets a null thread rather than an order thread.
        await automation.RaiseAsync(new AutomationEvent(
            "sales.document.issued",
            issued.OccurredAt,
            new Dictionary<string, string>
            {
                ["subject"] = document.Number + " – " + document.CustomerName,
                ["number"] = document.Number,
                ["customer"] = document.CustomerName,
                ["customerTaxId"] = document.CustomerTaxId ?? "",
                ["gross"] = SalesAutomation.Amount(document.GrossTotal),
                ["order"] = document.OrderNumber ?? "",
            },
            links,
            document.OrderId is { } issuedOrderId ? SalesAutomation.OrderThread(issuedOrderId) : null),
            cancellationToken);
    }
}
