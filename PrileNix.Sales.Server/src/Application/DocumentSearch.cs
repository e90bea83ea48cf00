/*
 * Finds sales documents by number, customer name or punctuation-free customer tax ID, and returns
 * the most recently issued ones as search hits.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

public sealed class DocumentSearch(SalesDbContext db) : ISearchProvider
{
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var digits = query.TaxIdDigits;
        // ILike compares case-insensitively with backslash as the escape character; spaces, dashes
        // and dots are stripped from the stored tax ID, so "12-34.5" is compared as "12345".
        var rows = await db.Documents.AsNoTracking()
            .Where(d => EF.Functions.ILike(d.Number, query.Contains, "\\")
                        || EF.Functions.ILike(d.CustomerName, query.Contains, "\\")
                        || (digits != null && d.CustomerTaxId != null && d.CustomerTaxId.Replace(" ", "").Replace("-", "").Replace(".", "").Contains(digits)))
            .OrderByDescending(d => d.IssuedAt)
            .Take(query.Limit)
            .Select(d => new { d.Id, d.Number, d.CustomerName, d.IssuedAt })
            .ToListAsync(cancellationToken);
        return rows.Select(d => new SearchHit(d.Number, CustomerSearch.Join(d.CustomerName, d.IssuedAt.ToString("d")),
            $"sales/documents/{d.Id}")).ToList();
    }
}
