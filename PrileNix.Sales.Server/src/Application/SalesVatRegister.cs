using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using PrileNix.Contracts.Server;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Register of sales VAT documents — documents carrying VAT. Each document falls in the
/// period of its VAT day or, without one, the day it was issued; a correction settled in
/// its original's period falls in that period instead.
/// </summary>
sealed class SalesVatRegister(SalesDbContext db, IBusinessCalendar calendar) : ISalesVatRegister
{
    /// <summary>
    /// Everything the VAT return summarises plus the ledger behind every figure.
    /// Filters on the VAT day or, without one, the issue date; corrections issued later
    /// are read too, as they may fall back into their original's period.
    /// </summary>
    public async Task<IReadOnlyList<SalesVatDocument>> ListAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        var start = calendar.StartOf(from);
        var end = calendar.StartOf(to);
        // Issue instants are compared with the calendar's starts of the bounds, and VAT days as
        // plain dates. Both ranges are half-open, so the day `to` is excluded.
        var chosen = await db.Documents.AsNoTracking()
                             .Include(d => d.Lines)
                             .Where(d => d.VatDay == null && d.IssuedAt >= start && d.IssuedAt < end
                                         || d.VatDay >= from && d.VatDay < to
                                         || d.IssuedAt >= end && d.CorrectedDocumentId != null)
                             .ToListAsync(cancellationToken);

        // Sorting before mapping fixes register order by issue time, then number.
        var mapped = await MapAsync(
            chosen.OrderBy(d => d.IssuedAt).ThenBy(d => d.Number).ToList(), cancellationToken);
        // The query over-fetches, so the period day decides membership. A later correction whose
        // original lies elsewhere drops out here, and so does one issued inside the range but
        // settled in its original's earlier period.
        return mapped.Where(d => d.PeriodDay >= from && d.PeriodDay < to).ToList();
    }

    /// <summary>A single document as the register shows it, or null when there is none.</summary>
    public async Task<SalesVatDocument?> FindAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var found = await db.Documents.AsNoTracking()
                            .Include(d => d.Lines)
                            .Where(d => d.Id == documentId)
                            .ToListAsync(cancellationToken);

        var mapped = await MapAsync(found, cancellationToken);
        // The Id filter leaves at most one document. With none, this returns null.
        return mapped.SingleOrDefault();
    }

    /// <summary>
    /// The chosen documents, each with the period it falls in and, for a correction that
    /// stays in its original period, the period day of its original.
    /// </summary>
    private async Task<List<SalesVatDocument>> MapAsync(List<SalesDocument> chosen, CancellationToken cancellationToken)
    {
        // Originals may lie outside the chosen set, so their days are read separately. OfType
        // drops documents that aren't corrections.
        var originals = chosen.Select(OriginalOf).OfType<Guid>().Distinct().ToList();
        var originalDays = await db.Documents.AsNoTracking()
                                   .Where(d => originals.Contains(d.Id))
                                   .Select(d => new { d.Id, d.IssuedAt, d.VatDay })
                                   .ToDictionaryAsync(d => d.Id, d => d.VatDay ?? Day(d.IssuedAt), cancellationToken);

        var customerIds = chosen.Where(d => d.CustomerId is not null).Select(d => d.CustomerId!.Value).Distinct().ToList();
        var fields = await db.Customers.AsNoTracking()
                             .Where(c => customerIds.Contains(c.Id))
                             .Select(c => new { c.Id, c.CustomFields })
                             .ToDictionaryAsync(c => c.Id, c => c.CustomFields, cancellationToken);

        return chosen.Select(d =>
        {
            // A customer without stored fields gets an empty dictionary.
            var originalId = OriginalOf(d);
            return new SalesVatDocument(d.Id, d.Number, d.Type, Day(d.IssuedAt), d.CustomerId, d.CustomerName,
                    d.CustomerTaxId, d.OutsideKsef, d.IsArchived, d.FiscalPrinterNumber,
                    d.CustomerId is { } id && fields.TryGetValue(id, out var json) ? Fields(json) : new Dictionary<string, string>(),
                    Lines(d)) { ToReceipt = d.ToReceipt, OriginalDocumentId = originalId,
                // If the original isn't found, the correction falls back to its own VAT day or issue
                // day.
                PeriodDay = originalId is { } o && d.Correction() is { InOriginalPeriod: true } && originalDays.TryGetValue(o, out var original)
                    ? original : d.VatDay ?? Day(d.IssuedAt),
                SoldOn = d.SoldOn };
        }).ToList();
    }

    /// <summary>The document a correction changes — the recorded original or else the document it corrects.</summary>
    private static Guid? OriginalOf(SalesDocument d) => d.CorrectedDocumentId is null ? null : d.OriginalDocumentId ?? d.CorrectedDocumentId;

    /// <summary>
    /// The date is taken in the calendar's zone. For example, 23:30 UTC on 31 January in a zone at
    /// UTC+1 counts as 1 February.
    /// </summary>
    private DateOnly Day(DateTimeOffset at) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, calendar.Zone).DateTime);

    /// <summary>
    /// A JSON null yields an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Fields(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();

    private static List<SalesVatLine> Lines(SalesDocument d)
    {
        var lines = d.Lines.Select(l => new SalesVatLine(l.VatCode, l.VatRate, l.NetValue, l.VatValue, l.Gtu)).ToList();
        if (SalesAdvanceInvoices.Settlement(d.AdvanceSettlement) is { } s)
        {
            // Settled advances are subtracted as negated lines without a GTU.
            lines.AddRange(s.Advances.SelectMany(a => a.Parts).Select(p => new SalesVatLine(p.VatCode, p.VatRate, -p.Net, -p.Vat, null)));
        }
        return lines;
    }
}
