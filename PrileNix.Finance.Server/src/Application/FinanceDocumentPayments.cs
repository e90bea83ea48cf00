using Microsoft.EntityFrameworkCore;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Finance's side of the per-document payment feed Sales reads: for each document, sums the amount and the
/// settled amount of the settlements carrying that document's id, and derives the outstanding sum, the
/// earliest due date and the payment status. No settlement for a document means no entry for it.
/// </summary>
/// <remarks>
/// Manual settlements are not counted, even when they name the document.
/// </remarks>
internal sealed class FinanceDocumentPayments : IDocumentPaymentSource
{
    private readonly FinanceDbContext db;
    private readonly TimeProvider clock;

    public FinanceDocumentPayments(FinanceDbContext db, TimeProvider clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public async Task<IReadOnlyDictionary<Guid, DocumentPaymentState>> GetAsync(
        IReadOnlyCollection<Guid> documentIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped before the query.
        List<Guid> ids = documentIds.Distinct().ToList();

        // Every non-manual source counts, and several settlements of one document are summed
        // together.
        var rows = await db.Settlements
            .AsNoTracking()
            .Where(s => s.Source != SettlementSource.Manual && s.SourceDocumentId != null
                        && ids.Contains(s.SourceDocumentId.Value))
            .Select(s => new
            {
                DocumentId = s.SourceDocumentId!.Value, s.Amount, s.SettledAmount, s.DueDate,
            })
            .ToListAsync(cancellationToken);

        // Overdue is read-time and day-granular: today is the clock's local date.
        DateOnly today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);

        // Documents with no matching row get no entry in the dictionary.
        return rows.GroupBy(s => s.DocumentId)
            .ToDictionary(g => g.Key, g =>
            {
                // Both sums are rounded to cents; total 100.00 and paid 40.00 give 60.00
                // outstanding.
                decimal total = Math.Round(g.Sum(s => s.Amount), 2);
                decimal paid = Math.Round(g.Sum(s => s.SettledAmount), 2);
                // The earliest due date among the document's settlements decides overdue.
                DateOnly due = g.Min(s => s.DueDate);
                return new DocumentPaymentState(g.Key, total, paid, total - paid, due,
                    DocumentPaymentRules.StatusOf(total, paid, due, today));
            });
    }
}
