using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Keeps Finance's Settlement for a sales document in step when the sale document changes: buyer (name,
/// tax ID, customer), issue and due dates, payment method, point of sale, amount and currency. The
/// Settlement is found by <see cref="SettlementSource.SalesDocument"/> + the document id.
/// </summary>
/// <remarks>
/// No Settlement means there is nothing to refresh; the handler creates nothing.
/// <para>
/// A settlement that already has allocations keeps its amount: the paid-change guard decides whether the
/// edit is allowed, and a different gross total is rejected. Its buyer still follows the sale, and a
/// changed buyer is carried over to the operations that paid it, the counterpart settlements and their
/// operations.
/// </para>
/// </remarks>
public sealed class SalesDocumentChangedHandler : IDomainEventHandler<SalesDocumentChangedEvent>
{
    private readonly FinanceDbContext db;
    private readonly IBusinessCalendar calendar;

    public SalesDocumentChangedHandler(FinanceDbContext db, IBusinessCalendar calendar)
    {
        this.db = db;
        this.calendar = calendar;
    }

    public async Task HandleAsync(SalesDocumentChangedEvent changed, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if two document-sourced settlements carry the same document id,
        // so there must be at most one per document.
        Settlement? settlement = await db.Settlements
            .Include(s => s.Allocations)
            .SingleOrDefaultAsync(
                s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == changed.DocumentId,
                cancellationToken);
        // An edit to a document with no settlement creates nothing here.
        if (settlement is null)
        {
            return;
        }

        // IssuedAt is converted to the business calendar's zone before the day is taken, so a sale
        // made late in the evening keeps its local date.
        DateOnly issueDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(changed.IssuedAt, calendar.Zone).DateTime);
        // The due date never precedes the issue date: issued 10 March with due 8 March, or no due
        // date, gives a due date of 10 March.
        DateOnly dueDate = changed.DueDate is { } due && due >= issueDate ? due : issueDate;

        // A paid settlement keeps its amount; the paid-change guard decides whether the edit is allowed.
        // The buyer still follows the sale.
        if (settlement.Allocations.Count > 0)
        {
            // The guard runs before the amount check, so its code is what the caller sees when
            // both would fail.
            string? block = await PaidDocumentGuard.PaidChangeBlockAsync(db, settlement, cancellationToken);
            if (block is not null)
            {
                throw new DomainException(block, settlement.Number);
            }

            // The sign is ignored and the total is rounded to cents, so a gross of -120.00 matches
            // an amount of 120.00.
            if (Math.Round(Math.Abs(changed.GrossTotal), 2) != settlement.Amount)
            {
                throw new DomainException("document_paid_amount_kept", settlement.Number);
            }

            // Captured before ChangePaidBuyer because the counterpart-operation filter below needs
            // the old customer id.
            Guid? previousBuyer = settlement.CustomerId;
            settlement.ChangePaidBuyer(
                changed.CustomerId, changed.CustomerName, changed.CustomerTaxId,
                issueDate, dueDate, changed.PaymentMethod, changed.PointOfSaleId);
            // The cascade runs only when the customer id differs; a changed name or tax ID alone
            // leaves operations and counterparts untouched.
            if (previousBuyer != changed.CustomerId)
            {
                // A sale edit may name a different buyer: the operations that paid this settlement follow it.
                List<Guid> ids = settlement.Allocations.Where(a => a.OperationId is not null)
                    .Select(a => a.OperationId!.Value).Distinct().ToList();
                foreach (CashOperation op in await db.Operations.Where(o => ids.Contains(o.Id))
                             .ToListAsync(cancellationToken))
                {
                    op.ChangeCustomer(changed.CustomerId, changed.CustomerName);
                }

                // The counterpart settlements of those payments name the same buyer, so they move with it.
                List<Guid> counterparts = settlement.Allocations.Where(a => a.CounterpartId is not null)
                    .Select(a => a.CounterpartId!.Value).Distinct().ToList();
                List<Settlement> payments = await db.Settlements.Where(s => counterparts.Contains(s.Id))
                    .ToListAsync(cancellationToken);
                foreach (Settlement payment in payments)
                {
                    payment.ChangeOrderPaymentBuyer(changed.CustomerId, changed.CustomerName, changed.CustomerTaxId);

                    // ...and so do the counterpart's own operations that still name the previous buyer.
                    List<CashOperation> operations = await db.Operations.Where(o =>
                            o.SourceDocumentId == payment.SourceDocumentId && o.Number == payment.Number &&
                            o.CustomerId == previousBuyer)
                        .ToListAsync(cancellationToken);
                    foreach (CashOperation operation in operations)
                    {
                        operation.ChangeCustomer(changed.CustomerId, changed.CustomerName);
                    }
                }
            }

            // Returning here leaves the amount and currency of a paid settlement unchanged.
            return;
        }

        settlement.UpdateFromSalesDocument(
            changed.CustomerId, changed.CustomerName, changed.CustomerTaxId,
            issueDate, dueDate, changed.PaymentMethod, changed.GrossTotal, changed.PointOfSaleId);
        settlement.InCurrency(changed.Currency);
    }
}
