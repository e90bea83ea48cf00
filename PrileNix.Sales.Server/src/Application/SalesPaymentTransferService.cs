/*
 * Builds what sales still has to hand over to treasury: documents whose payment chains have a
 * non-zero balance, and untransferred order payments with their remaining amounts.
 * MarkTransferredAsync then stamps every untransferred payment and clears each document's
 * sales-payment flag in one unit of work, so it belongs after the snapshot from PendingAsync has
 * been handed over.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Sales-to-treasury payment transfer.</summary>
internal sealed class SalesPaymentTransferService(SalesDbContext db, IUnitOfWork unitOfWork,
    IBusinessCalendar calendar, TimeProvider clock) : ISalesPaymentTransfer
{
    public async Task<SalesPaymentTransfer?> PendingAsync(CancellationToken cancellationToken = default)
    {
        var anyDocument = await db.Documents.AnyAsync(d => d.PaymentsBySales, cancellationToken);
        var anyPayment = await db.Payments.AnyAsync(p => p.TransferredAt == null, cancellationToken);
        // Returns null when no flagged document and no untransferred payment exist, which skips
        // loading the chains.
        if (!anyDocument && !anyPayment) return null;

        var chains = await SalesPaymentChains.TrackedAsync(db, calendar.Today, null, cancellationToken);
        // A negative remaining amount is kept as well, because only zero is filtered out.
        var documents = chains.Where(c => c.Remaining != 0m)
            .Select(c => new SalesPaymentTransferDocument(
                c.Root.Id, c.Root.Number, c.Root.CustomerId, c.Root.CustomerName, c.Root.CustomerTaxId,
                DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(c.Root.IssuedAt, calendar.Zone).DateTime),
                c.Root.DueDate, c.Root.PaymentMethod, c.Root.PointOfSaleId, c.Remaining))
            .ToList();

        var orderIds = await db.Payments.AsNoTracking()
            .Where(p => p.Kind == SalesPaymentKind.Order && p.TransferredAt == null)
            .Select(p => p.OrderId!.Value).Distinct().ToListAsync(cancellationToken);
        var orders = await db.Orders.AsNoTracking().Where(o => orderIds.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, cancellationToken);
        var orderPayments = new List<SalesPaymentTransferOrderPayment>();
        foreach (var orderId in orderIds)
        {
            // The indexer throws if an order ID has no matching order row.
            var order = orders[orderId];
            var ledger = await OrderPaymentLedger.LoadAsync(db, orderId, cancellationToken);
            // Only payments with a positive ledger remainder are listed, and each one carries that
            // remainder rather than its full amount.
            orderPayments.AddRange(ledger.Payments
                .Where(p => ledger.Remaining(p) > 0m)
                .Select(p => new SalesPaymentTransferOrderPayment(p.Id, order.Id, order.Number,
                    order.CustomerId, order.CustomerName ?? "", order.CustomerTaxId, p.Date,
                    ledger.Remaining(p), p.Note, p.InvoiceRequested, p.AdvanceInvoiceId, p.AdvanceInvoiceNumber)));
        }
        return new SalesPaymentTransfer(documents, orderPayments);
    }

    public Task MarkTransferredAsync(CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // One timestamp is shared by all payments marked in this call, whatever their kind.
            var now = clock.GetUtcNow();
            foreach (var p in await db.Payments.Where(p => p.TransferredAt == null).ToListAsync(ct))
                p.MarkTransferred(now);
            foreach (var d in await db.Documents.Where(d => d.PaymentsBySales).ToListAsync(ct))
                d.PaymentsTakenOver();
        }, cancellationToken);
}
