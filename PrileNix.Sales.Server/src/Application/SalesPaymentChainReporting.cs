using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// Records the payments of an issued sales document while the payment mode is enabled.
public sealed class SalesPaymentsOnIssue(
    SalesDbContext db,
    SalesPaymentMode mode,
    IBusinessCalendar calendar,
    ICurrentUser user,
    TimeProvider clock)
    : IDomainEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        if (!mode.Enabled || !PaymentChain.PaidTypes.Contains(issued.Type))
            return;

        var document = await db.Documents.SingleAsync(d => d.Id == issued.DocumentId, cancellationToken);
        if (document.IsArchived)
            return;

        bool owner;
        // A reissued document records payments only while its root keeps payments by sales and has
        // no archive source. A document with no original becomes the owner itself.
        if (document.OriginalDocumentId is { } rootId)
        {
            owner = await db.Documents.AnyAsync(d => d.Id == rootId
                                                     && d.PaymentsBySales
                                                     && d.ArchiveSource == null, cancellationToken);
        }
        else
        {
            document.KeepPaymentsHere();
            owner = true;
        }
        if (!owner)
            return;

        // The ledger belongs to a business day, not to the UTC instant of issuing.
        var day = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(issued.IssuedAt, calendar.Zone).DateTime);
        var now = clock.GetUtcNow();
        var due = document.GrossTotal;

        // Only a positive paid amount is recorded, capped at the document total and signed like it.
        if (issued.PaidAmount > 0)
        {
            // A negative total takes a negative charge capped by its size: with a total of -50 and
            // 80 paid, the charge is -50; with a total of 120 and 80 paid, it is 80.
            var charge = due < 0 ? -Math.Min(issued.PaidAmount, -due) : Math.Min(issued.PaidAmount, due);
            if (charge != 0)
            {
                db.Payments.Add(SalesPayment.ForDocument(
                    document.Id, charge, day, issued.PaymentMethod, null, user.UserName, now));
                due -= charge;
            }
        }

        // A document that is fully paid, zero or negative draws nothing from the order's payments.
        if (issued.OrderId is not { } orderId || due <= 0)
            return;

        // The order's payments are drawn oldest first.
        var ledger = await OrderPaymentLedger.LoadAsync(db, orderId, cancellationToken);
        foreach (var payment in ledger.Payments)
        {
            // What remains is the charge plus its refunds minus what documents have drawn: 100 +
            // (-20) - 30 = 50 left.
            var usage = Math.Min(ledger.Remaining(payment), due);
            if (usage <= 0)
                continue;

            db.Payments.Add(SalesPayment.ForDocument(
                document.Id, usage, day, payment.PaymentMethod, null, user.UserName, now, payment.Id));

            due -= usage;
            if (due <= 0)
                break;
        }
    }
}

/// What each payment of the order has kept and what remains of it.
internal sealed class SalesOrderPaymentsInfo(SalesDbContext db, SalesPaymentMode mode)
    : IOrderPaymentsInfo
{
    public async Task<IReadOnlyList<OrderPaymentInfo>> GetAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        if (!mode.Enabled)
            return [];

        var ledger = await OrderPaymentLedger.LoadAsync(db, orderId, cancellationToken);
        return ledger.Payments
            .Select(p => new OrderPaymentInfo(p.Id, p.Date, ledger.Kept(p), ledger.Remaining(p), p.AdvanceInvoiceId)
            {
                PaymentMethod = p.PaymentMethod
            })
            .ToList();
    }
}

/// Sales Server's side of the <see cref="ICustomerExposure"/> contract.
internal sealed class SalesReceivablesExposure(SalesDbContext db, SalesPaymentMode mode, IBusinessCalendar calendar)
    : ICustomerExposure
{
    public async Task<decimal> GetOpenAmountAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        if (!mode.Enabled)
            return 0m;

        var chains = await SalesPaymentChains.TrackedAsync(db, calendar.Today, customerId, cancellationToken);
        // An overpaid chain counts as zero, so it never lowers the open amount of other chains.
        return chains.Sum(c => Math.Max(0m, c.Remaining));
    }
}

/// All payments of an order and what remains of each.
internal sealed record OrderPaymentLedger(
    IReadOnlyList<SalesPayment> Payments,
    IReadOnlyList<SalesPayment> Refunds,
    IReadOnlyList<SalesPayment> Used)
{
    public static async Task<OrderPaymentLedger> LoadAsync(SalesDbContext db, Guid orderId, CancellationToken cancellationToken)
    {
        // The date and then the creation time decide which payment is drawn first, and transferred
        // rows never count.
        var rows = await db.Payments.AsNoTracking()
            .Where(p => p.OrderId == orderId && p.TransferredAt == null)
            .OrderBy(p => p.Date)
            .ThenBy(p => p.CreatedAt)
            .ToListAsync(cancellationToken);
        // Rows that point at another payment are its refunds. Only top-level payments can be drawn
        // on.
        var paymentIds = rows.Where(p => p.OrderPaymentId == null).Select(p => p.Id).ToList();
        // Draws are looked up by payment id, not by order, so document charges on these payments
        // count wherever they were recorded.
        var usages = await db.Payments.AsNoTracking()
            .Where(p => p.Kind == SalesPaymentKind.Document && p.OrderPaymentId != null && paymentIds.Contains(p.OrderPaymentId.Value)
                        && p.TransferredAt == null)
            .ToListAsync(cancellationToken);
        return new OrderPaymentLedger(
            rows.Where(p => p.OrderPaymentId == null).ToList(),
            rows.Where(p => p.OrderPaymentId != null).ToList(),
            usages);
    }

    /// How much of a payment is kept: the charge itself and the refunds tied to it.
    public decimal Kept(SalesPayment payment) =>
        payment.Amount + Refunds.Where(r => r.OrderPaymentId == payment.Id).Sum(r => r.Amount);

    /// What remains of a payment after the documents built on it.
    public decimal Remaining(SalesPayment payment) =>
        Kept(payment) - Used.Where(u => u.OrderPaymentId == payment.Id).Sum(u => u.Amount);

    /// Whether the payment calls for a prepayment invoice: it has none, something is kept, there is
    /// a customer tax id or an invoice request, and no document from this charge's month draws on it yet.
    public bool NeedsAdvanceInvoice(SalesPayment payment, string? customerTaxId) =>
        payment.AdvanceInvoiceId == null
        && Kept(payment) > 0
        && (!string.IsNullOrWhiteSpace(customerTaxId) || payment.InvoiceRequested)
        && !Used.Any(u =>
            u.OrderPaymentId == payment.Id && u.Date.Year == payment.Date.Year && u.Date.Month == payment.Date.Month);
}
