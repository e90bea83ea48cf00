/*
 * Loads the cost documents whose VAT period falls in a date range and turns each one, with its
 * lines, into a VAT register row. The rows are read without tracking, so they are snapshots for
 * display or export only.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>Cost documents within a VAT-PERIOD, every document carrying its lines.</summary>
internal sealed class CostVatRegister(FinanceDbContext db) : ICostVatRegister
{
    public async Task<IReadOnlyList<CostVatDocument>> ListAsync(
        DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // The range is half-open: `from` is included and `to` is not, so a month is read as its
        // first day up to the next month's first day. Rows are sorted by period, then issue date,
        // then number.
        var documents = await db.CostDocuments
            .AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.VatPeriod >= from && d.VatPeriod < to)
            .OrderBy(d => d.VatPeriod).ThenBy(d => d.IssueDate).ThenBy(d => d.Number)
            .ToListAsync(cancellationToken);

        return [.. documents.Select(d => new CostVatDocument(
            d.Id, d.Number, d.SupplierName, d.SupplierTaxId, d.SupplierNumber,
            d.IssueDate, d.ReceivedDate, d.VatPeriod, d.KsefNumber, d.Proof,
            [.. d.Lines.Select(l => new CostVatLine(l.VatCode, l.Net, l.Vat, l.Deduction, l.DeductibleVat))]))];
    }
}
