/*
 * Reverses Finance's records for a cancelled sales document, using settlements loaded through the
 * guard and tracked entities of the shared context. It first clears advance-invoice links that
 * point to the document. Then it undoes each cash operation sourced from the document (report
 * totals, allocations, released amounts) and deletes it. Finally it releases the allocation groups
 * the document's settlements share with other settlements and deletes those settlements.
 */
using PrileNix.Contracts.Server;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Consumer of the document cancelled event: unlinks the document as an advance invoice, removes the cash operations
/// sourced from the document together with their allocations, releases the allocation groups shared with other
/// settlements and drops the document's settlements.
/// </summary>
internal sealed class FinanceDocumentCancelledHandler(FinanceDbContext db, FinanceCancelGuard guard)
    : IDomainEventHandler<SalesDocumentCancelledEvent>
{
    public async Task HandleAsync(SalesDocumentCancelledEvent domainEvent, CancellationToken cancellationToken)
    {
        // Loaded tracked so the deletions at the end apply to these same instances.
        var settlements = await guard.SettlementsAsync(domainEvent.DocumentId, tracked: true, cancellationToken);
        foreach (var other in await db.Settlements.Where(s => s.AdvanceInvoiceId == domainEvent.DocumentId).ToListAsync(cancellationToken))
            other.UnlinkAdvanceInvoice();

        var operations = await db.Operations.Where(o => o.SourceDocumentId == domainEvent.DocumentId).ToListAsync(cancellationToken);
        foreach (var operation in operations)
        {
            // Only the register's negative-balance flag is read, which the report needs to reverse
            // the operation, so the register is loaded without tracking.
            var register = await db.Registers.AsNoTracking().SingleAsync(r => r.Id == operation.RegisterId, cancellationToken);
            var report = await db.CashReports.SingleAsync(r => r.Id == operation.ReportId, cancellationToken);
            report.Remove(operation.Direction, operation.Amount, register.AllowsNegativeBalance);

            var allocations = await db.Allocations.AsNoTracking().Where(a => a.OperationId == operation.Id).ToListAsync(cancellationToken);
            foreach (var allocation in allocations)
            {
                var holder = await LoadAsync(settlements, allocation.SettlementId, cancellationToken);
                holder.RemoveAllocation(allocation.Id);
                // Each allocation's used amount is released on the operation before the operation
                // itself is removed.
                operation.Release(allocation.Used);
            }
            db.Operations.Remove(operation);
        }

        foreach (var settlement in settlements)
        {
            // Allocations are grouped, and any other settlement's allocation in one of these
            // groups is removed before this settlement and its own allocations are deleted.
            var groups = settlement.Allocations.Select(a => a.Group).Distinct().ToList();
            var foreign = await db.Allocations.AsNoTracking()
                .Where(a => groups.Contains(a.Group) && a.SettlementId != settlement.Id)
                .ToListAsync(cancellationToken);
            foreach (var allocation in foreign)
            {
                var holder = await LoadAsync(settlements, allocation.SettlementId, cancellationToken);
                holder.RemoveAllocation(allocation.Id);
            }

            foreach (var allocation in settlement.Allocations.ToList())
                settlement.RemoveAllocation(allocation.Id);
            db.Settlements.Remove(settlement);
        }
    }

    /// <summary>
    /// Returns the matching instance from the already loaded list when it is there, so changes land
    /// on the object the handler later deletes. Otherwise it loads the settlement with its
    /// allocations from the database, and SingleAsync throws if there is none.
    /// </summary>
    private async Task<Domain.Settlement> LoadAsync(List<Domain.Settlement> known, Guid id, CancellationToken ct) =>
        known.FirstOrDefault(s => s.Id == id)
        ?? await db.Settlements.Include(s => s.Allocations).SingleAsync(s => s.Id == id, ct);
}
