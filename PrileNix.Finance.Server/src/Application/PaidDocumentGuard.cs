/*
 * Decides whether a sales document may still be changed by looking at the settlement raised from
 * it and that settlement's allocations. A settlement without allocations counts as unpaid, so both
 * entry points return null for it. BlockReasonAsync loads the settlement with its allocations and
 * hands it to PaidChangeBlockAsync, which turns the allocation links into a reason tag or null.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Защита оплаченного документа: проверка по связи FinanceDbContext.Allocations → Settlements, где
/// Source = SalesDocument и SourceDocumentId — проведённый документ (единый источник истины — взаиморасчёты).
/// </summary>
public sealed class PaidDocumentGuard(FinanceDbContext db) : ISalesDocumentEditGuard
{
    public async Task<(string Tag, string Argument)?> BlockReasonAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var settlement = await db.Settlements.AsNoTracking().Include(s => s.Allocations)
            .FirstOrDefaultAsync(s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == documentId && s.Allocations.Any(), cancellationToken);
        if (settlement == null) return null;
        var code = await PaidChangeBlockAsync(db, settlement, cancellationToken);
        // The settlement number becomes the argument shown with the tag.
        return code == null ? null : (code, settlement.Number);
    }

    public async Task<(string Tag, string Argument)?> WarningAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var number = await db.Settlements.AsNoTracking()
            .Where(s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == documentId && s.Allocations.Any())
            .Select(s => s.Number).FirstOrDefaultAsync(cancellationToken);
        // Reports the kept paid amount for any allocated settlement, without judging whether the
        // change is blocked.
        return number == null ? null : ("document_paid_amount_kept", number);
    }

    // Разносы без операции должны указывать на взаиморасчёты-контрагенты, связанные только с этим документом;
    // разносы по операциям не должны делиться с другими взаиморасчётами.
    internal static async Task<string?> PaidChangeBlockAsync(FinanceDbContext db, Settlement settlement, CancellationToken cancellationToken)
    {
        // Allocations with no operation link directly to another settlement through CounterpartId.
        var counterpartIds = settlement.Allocations.Where(a => a.OperationId == null).Select(a => a.CounterpartId).ToList();
        // A direct allocation with no counterpart cannot be traced, so the change is blocked
        // outright.
        if (counterpartIds.Any(c => c == null)) return "document_paid";
        if (counterpartIds.Count > 0)
        {
            // Distinct ids let the count check below compare like with like: counterparts [A, A]
            // become [A], which matches one loaded row.
            var ids = counterpartIds.Select(c => c!.Value).Distinct().ToList();
            var counterparts = await db.Settlements.AsNoTracking().Include(s => s.Allocations).Where(s => ids.Contains(s.Id)).ToListAsync(cancellationToken);
            // Blocks if any counterpart is missing or did not come from an order payment or a
            // deposit.
            if (counterparts.Count != ids.Count || counterparts.Any(p => p.Source is not (SettlementSource.OrderPayment or SettlementSource.Deposit))) return "document_paid";
            // Blocks if a counterpart also pays some other settlement.
            if (counterparts.Any(p => p.Allocations.Any(a => a.CounterpartId != settlement.Id))) return "document_paid_with_others";
        }
        var operations = settlement.Allocations.Where(a => a.OperationId != null).Select(a => a.OperationId!.Value).Distinct().ToList();
        if (operations.Count == 0) return null;
        // Blocks if any other settlement has an allocation on one of the same operations.
        var otherAny = await db.Settlements.AsNoTracking().Where(s => s.Id != settlement.Id && s.Allocations.Any(a => a.OperationId != null && operations.Contains(a.OperationId.Value))).AnyAsync(cancellationToken);
        return otherAny ? "document_paid_with_others" : null;
    }
}
