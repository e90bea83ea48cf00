/*
 * Collects notices that stop or warn about cancelling a sales document on the finance side.
 * CheckAsync first reports the cash operations created from the document, judging each by its cash
 * report's status. It then reports each settlement the document produced and asks BlockAsync
 * whether any allocation shows payment made outside the document. The ids of the document's own
 * operations pass from the first step to the second, so those allocations do not count as later
 * payment.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Что в Финансах не даёт отменить расходную операцию: следы оплаты (расчёты, регистр
/// взаиморасчётов) и оплаченный документ.
/// </summary>
internal sealed class FinanceCancelGuard(FinanceDbContext db) : ISalesDocumentCancelGuard
{
    public async Task<IReadOnlyList<DeleteNotice>> CheckAsync(SalesDocumentCancellation document,
        CancellationToken cancellationToken = default)
    {
        var notices = new List<DeleteNotice>();

        // Reads the document's own operations without tracking; their ids later mark allocations
        // that go away with the document anyway.
        var counter = await db.Operations.AsNoTracking()
            .Where(o => o.SourceDocumentId == document.DocumentId).ToListAsync(cancellationToken);
        foreach (var operation in counter)
        {
            // SingleAsync throws if an operation's report is missing, so every operation is
            // expected to belong to exactly one report.
            var report = await db.CashReports.AsNoTracking()
                .SingleAsync(r => r.Id == operation.ReportId, cancellationToken);
            // An operation in an open report is removed with the document; once the report is
            // closed it blocks, to be handled by hand.
            notices.Add(report.Status == CashReportStatus.Open
                ? new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "cash_operation", operation.Number)
                : new DeleteNotice(DeleteNoticeKind.Blocking, "document_cash_report_closed", report.Number));
        }
        var counterIds = counter.Select(o => o.Id).ToHashSet();

        // Each settlement gets an advisory notice with its number and absolute amount, for example
        // -1500 shown as 1,500.00 under a culture that groups with commas; a blocking notice is
        // added only when BlockAsync returns one.
        foreach (var settlement in await SettlementsAsync(document.DocumentId, tracked: false, cancellationToken))
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking,
                settlement.Kind == SettlementKind.Receivable ? "receivable" : "payable",
                $"{settlement.Number} ({Math.Abs(settlement.Amount).ToString("N2")})"));
            var notice = await BlockAsync(settlement, counterIds, cancellationToken);
            if (notice is not null)
            {
                notices.Add(notice);
            }
        }
        return notices;
    }

    /// <summary>
    /// Returns at the first allocation that blocks, so there is at most one notice per settlement;
    /// a settlement with no allocations yields null.
    /// </summary>
    private async Task<DeleteNotice?> BlockAsync(Settlement settlement, HashSet<Guid> counter, CancellationToken ct)
    {
        foreach (var allocation in settlement.Allocations)
        {
            if (allocation.OperationId is { } operationId)
            {
                // An allocation to one of the document's own operations is removed with them and
                // does not block.
                if (counter.Contains(operationId))
                {
                    continue;
                }
                return new DeleteNotice(DeleteNoticeKind.Blocking, "document_paid_later", settlement.Number);
            }
            // Only allocations without an operation reach here: an active compensation sharing the
            // allocation's group blocks, and the notice names that compensation's number.
            var inCompensation = await (from l in db.CompensationLines
                                        join c in db.Compensations on l.CompensationId equals c.Id
                                        where l.Group == allocation.Group
                                            && c.Status == CompensationStatus.Active
                                        select c.Number).FirstOrDefaultAsync(ct);
            if (inCompensation is not null)
            {
                return new DeleteNotice(DeleteNoticeKind.Blocking, "allocation_in_compensation", inCompensation);
            }
            if (allocation.CounterpartId is { } counterpartId)
            {
                var repayment = await db.Settlements.AsNoTracking()
                    .Where(s => s.Id == counterpartId).Select(s => (SettlementSource?)s.Source).SingleOrDefaultAsync(ct);
                // Offsets against another sales document, an order payment or a deposit are
                // allowed; a missing counterpart gives null and falls through to block.
                if (repayment is SettlementSource.SalesDocument or SettlementSource.OrderPayment
                    or SettlementSource.Deposit)
                {
                    continue;
                }
            }
            return new DeleteNotice(DeleteNoticeKind.Blocking, "document_paid_later", settlement.Number);
        }
        return null;
    }

    internal Task<List<Settlement>> SettlementsAsync(Guid documentId, bool tracked, CancellationToken ct)
    {
        var query = db.Settlements.Include(s => s.Allocations)
            .Where(s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == documentId);
        // tracked lets a caller load settlements it means to change; CheckAsync only reads them.
        return tracked ? query.ToListAsync(ct) : query.AsNoTracking().ToListAsync(ct);
    }
}
