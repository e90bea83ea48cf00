using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Turns each issued sales document into settlements: a receivable for a positive total and a
/// payable for a negative one. It offsets them against payables, advances or corrected receivables,
/// then records any cash taken or given back.
/// </summary>
public sealed class SalesDocumentIssuedHandler(
    FinanceDbContext db,
    CashService cash,
    IDocumentTypeOptions options,
    IBusinessCalendar calendar,
    TimeProvider clock) : IDomainEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent domainEvent, CancellationToken cancellationToken)
    {
        // A proforma creates no settlement and records no cash, even if PaidAmount is set.
        if (domainEvent.Type == SalesDocumentType.Proforma) return;
        // Any type not listed, including future ones, is checked against the invoice's settings.
        var code = domainEvent.Type switch
        {
            SalesDocumentType.Receipt => "sales.receipt",
            SalesDocumentType.Correction => "sales.correction",
            SalesDocumentType.ReceiptReturn => "sales.receipt_return",
            _ => "sales.invoice",
        };
        // Only a receipt return pays money out; every other type with PaidAmount records money
        // taken in.
        var refund = domainEvent.Type == SalesDocumentType.ReceiptReturn;
        if (!await options.IsOnAsync(code, "finance.creates_settlement", cancellationToken)
            || domainEvent.GrossTotal == 0m)
        {
            // A correction leaves no receivable to settle, yet it may carry a cash refund; a document
            // the administrator turned off settles nothing either, but any money taken with it is real.
            if (domainEvent.PaidAmount > 0m)
                await (refund ? cash.RecordDocumentRefundAsync(domainEvent, null, cancellationToken)
                              : cash.RecordDocumentPaymentAsync(domainEvent, null, cancellationToken));
            return;
        }

        // The issue date is the calendar day in the business zone. For example, 23:30 UTC in a
        // UTC+2 zone falls on the next day.
        var issueDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(domainEvent.IssuedAt, calendar.Zone).DateTime);
        // A missing due date, or one before the issue date, becomes the issue date. Issued on 10
        // May with a due date of 5 May, it is due on 10 May.
        var dueDate = domainEvent.DueDate is { } due && due >= issueDate ? due : issueDate;
        if (domainEvent.GrossTotal < 0m)
        {
            // For a negative total, PaidElsewhere is not subtracted; the payable carries the full
            // gross total.
            await CorrectionDownAsync(domainEvent, issueDate, cancellationToken);
            return;
        }
        // The receivable covers only the part not already paid elsewhere.
        var dueAmount = domainEvent.GrossTotal - domainEvent.PaidElsewhere;
        // If the whole total was paid elsewhere, no receivable is created and PaidAmount is not
        // recorded here.
        if (dueAmount <= 0m) return;
        var receivable = Settlement
            .FromSalesDocument(domainEvent.DocumentId, domainEvent.Number, domainEvent.CustomerId, domainEvent.CustomerName,
                domainEvent.CustomerTaxId, issueDate, dueDate, domainEvent.PaymentMethod, dueAmount, domainEvent.PointOfSaleId, clock.GetUtcNow())
            .InCurrency(domainEvent.Currency);
        db.Settlements.Add(receivable);

        // A credit sale may name the payables the customer asked to be offset against it.
        foreach (var payableId in domainEvent.OffsetSettlementIds)
        {
            // One missing or foreign payable fails the whole event, so the receivable added above
            // is never saved alone.
            var payable = await db.Settlements.Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == payableId, cancellationToken)
                ?? throw new NotFoundException(nameof(Settlement), payableId);
            if (payable.Kind != SettlementKind.Payable || payable.CustomerId is null || payable.CustomerId != receivable.CustomerId)
                throw new DomainException("compensation_other_customer");
            // For example, a payable with 40 open against a receivable of 70 offsets 40 and leaves
            // 30. Both halves share one applicationId.
            var amount = Math.Min(payable.Remaining, receivable.Remaining);
            if (amount <= 0m) continue;
            var applicationId = Guid.CreateVersion7();
            receivable.Allocate(amount, issueDate, applicationId, payable.Id, payable.Number);
            payable.Allocate(amount, issueDate, applicationId, receivable.Id, receivable.Number);
        }

        // Open settlements of the order the document came from are applied to it,
        // up to what the invoice still leaves open.
        if (domainEvent.OrderId is { } orderId)
        {
            // Paid settlements are skipped, and the rest are taken oldest first, the same order
            // the order's payment list shows.
            var advances = await db.Settlements.Include(s => s.Allocations)
                .Where(s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId && s.Status != SettlementStatus.Settled)
                .OrderBy(s => s.IssueDate).ThenBy(s => s.CreatedAt).ToListAsync(cancellationToken);
            foreach (var advance in advances)
            {
                var amount = Math.Min(advance.Remaining, receivable.Remaining);
                // This stops at the first zero amount, normally once the receivable is fully
                // covered.
                if (amount <= 0m) break;
                var applicationId = Guid.CreateVersion7();
                receivable.Allocate(amount, issueDate, applicationId, advance.Id, advance.Number);
                advance.Allocate(amount, issueDate, applicationId, receivable.Id, receivable.Number);
            }
        }

        // Cash is recorded only after offsets and advances have reduced the receivable.
        if (domainEvent.PaidAmount > 0m)
            await cash.RecordDocumentPaymentAsync(domainEvent, receivable, cancellationToken);
    }

    // A document issued against an invoice with a negative total. Usually a sales
    // return, but equally a correction made when the agreed price is reduced.
    //
    // The payable settles the open receivables of the corrected documents. Any cash
    // given back is recorded as a refund, up to what the payable still leaves open.
    private async Task CorrectionDownAsync(SalesDocumentIssuedEvent domainEvent, DateOnly issueDate, CancellationToken cancellationToken)
    {
        // The payable is due on its issue date.
        var payable = Settlement.FromSalesDocument(domainEvent.DocumentId, domainEvent.Number, domainEvent.CustomerId,
            domainEvent.CustomerName, domainEvent.CustomerTaxId, issueDate, issueDate,
            domainEvent.PaymentMethod, domainEvent.GrossTotal, domainEvent.PointOfSaleId, clock.GetUtcNow()).InCurrency(domainEvent.Currency);
        db.Settlements.Add(payable);

        // The original sale and the document being corrected.
        var chain = new[] { domainEvent.OriginalDocumentId, domainEvent.CorrectedDocumentId }
            .OfType<Guid>().Distinct().ToList();
        // This reads ids without tracking, then loads the matching receivables tracked below so
        // they can be allocated.
        var corrections = await db.Settlements.AsNoTracking()
            .Where(s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId != null && chain.Contains(s.SourceDocumentId.Value))
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        // Older receivables are settled first.
        var receivables = await db.Settlements.Include(s => s.Allocations)
            .Where(s => corrections.Contains(s.Id) && s.Kind == SettlementKind.Receivable && s.Status != SettlementStatus.Settled)
            .OrderBy(s => s.IssueDate)
            .ToListAsync(cancellationToken);
        // Only receivables of the same customer and currency are settled.
        foreach (var receivable in receivables.Where(r => r.CustomerId == payable.CustomerId && r.Currency == payable.Currency))
        {
            // Settlements kept in a foreign currency are matched in that currency.
            if (payable.CurrencyRemaining is { } payableLeft && receivable.CurrencyRemaining is { } receivableLeft)
            {
                var condition = Math.Min(payableLeft, receivableLeft);
                if (condition <= 0m) break;
                var repricingId = Guid.CreateVersion7();
                payable.AllocateCurrency(condition, null, issueDate, repricingId, receivable.Id, receivable.Number);
                receivable.AllocateCurrency(condition, null, issueDate, repricingId, payable.Id, payable.Number);
                continue;
            }
            var amount = Math.Min(receivable.Remaining, payable.Remaining);
            if (amount <= 0m) break;
            var applicationId = Guid.CreateVersion7();
            payable.Allocate(amount, issueDate, applicationId, receivable.Id, receivable.Number);
            receivable.Allocate(amount, issueDate, applicationId, payable.Id, payable.Number);
        }

        // The refund is capped at what the payable still leaves open. Paid 50 with 30 open records
        // 30. The with expression copies the event, so the original is left unchanged.
        if (domainEvent.PaidAmount > 0m && payable.Remaining > 0m)
            await cash.RecordDocumentRefundAsync(domainEvent with { PaidAmount = Math.Min(domainEvent.PaidAmount, payable.Remaining) }, payable, cancellationToken);
    }
}

/// <summary>
/// Lists every settlement an order generated, oldest first, for the payment block of the order's sales invoice.
/// </summary>
internal sealed class OrderPaymentsInfo(FinanceDbContext db) : IOrderPaymentsInfo
{
    public async Task<IReadOnlyList<OrderPaymentInfo>> GetAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        // Fully paid settlements are listed too, unlike when advances are applied to an invoice.
        var items = await db.Settlements.AsNoTracking()
            .Where(s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId)
            .OrderBy(s => s.IssueDate).ThenBy(s => s.CreatedAt)
            .ToListAsync(cancellationToken);
        return items
            .Select(p => new OrderPaymentInfo(p.Id, p.IssueDate, p.Amount, p.Remaining, p.AdvanceInvoiceId) { PaymentMethod = p.PaymentMethod })
            .ToList();
    }
}

/// <summary>
/// Registers a payment received for an order through the cash service, with access to every register.
/// </summary>
internal sealed class OrderPayments(CashService cash) : IOrderPayments
{
    /// <summary>
    /// Order payments always run with access to every register, whoever the caller is.
    /// </summary>
    public Task<Guid> RegisterAsync(Guid orderId, ReceiveOrderPaymentRequest request, CancellationToken cancellationToken = default)
        => cash.ReceiveOrderPaymentAsync(orderId, request, CashAccess.Everything, cancellationToken);
}

internal sealed class FinancePaymentSupport : ISalesPaymentSupport;
