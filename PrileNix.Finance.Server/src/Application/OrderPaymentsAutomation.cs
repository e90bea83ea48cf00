/*
 * After a commit that changed an order's payments, looks up the order and raises an automation
 * event. The event carries the order's number, customer, paid, gross and outstanding amounts, plus
 * links to the order and the customer. It uses the order's thread key, so the item joins that
 * order's timeline.
 */
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Order payments changed → a timeline item on the order's card.</summary>
internal sealed class OrderPaymentsAutomation(
    ISalesOrderLookup orders, IAutomationEvents automation) : IPostCommitEventHandler<OrderPaymentsChangedEvent>
{
    public async Task HandleAsync(OrderPaymentsChangedEvent changed, CancellationToken cancellationToken)
    {
        var order = await orders.GetAsync(changed.OrderId, cancellationToken);
        if (order is null) return; // deleted the same moment

        // Outstanding is clamped at zero: gross 100 with 120 paid shows toPay 0, not -20. A
        // missing tax id becomes an empty string.
        await automation.RaiseAsync(new AutomationEvent(
            Source: "finance.order.payments-changed",
            At: changed.OccurredAt,
            Fields: new Dictionary<string, string>
            {
                ["subject"] = $"{order.Number} – {order.CustomerName}",
                ["number"] = order.Number,
                ["customer"] = order.CustomerName,
                ["customerTaxId"] = order.CustomerTaxId ?? "",
                ["paid"] = SalesAutomation.Amount(changed.Paid),
                ["gross"] = SalesAutomation.Amount(order.GrossTotal),
                ["toPay"] = SalesAutomation.Amount(Math.Max(0, order.GrossTotal - changed.Paid)),
            },
            Links: [new AutomationLink("sales.order", order.Id, order.Number),
                    new AutomationLink("customer", order.CustomerId, order.CustomerName)],
            ThreadKey: SalesAutomation.OrderThread(order.Id)), cancellationToken);
    }
}
