/*
 * Answers a search query by matching the query's pattern, case-insensitively, against four text
 * fields of the cost documents in the database, then turns the newest matches by issue date, up to
 * the query's limit, into hits that link to each document's page.
 */
using PrileNix.Contracts.Server;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Finance.Server.Application;

/// <summary>A case-insensitive substring search over the cost documents: the number, the
/// supplier number and the supplier's name and tax id, newest first.</summary>
public sealed class CostSearch(FinanceDbContext db) : ISearchProvider
{
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        // The pattern uses backslash as its escape character, and the tax id is tested only when
        // it is present; only four columns are fetched.
        var list = await db.CostDocuments.AsNoTracking()
            .Where(d => EF.Functions.ILike(d.Number, query.Contains, "\\")
                     || EF.Functions.ILike(d.SupplierNumber, query.Contains, "\\")
                     || EF.Functions.ILike(d.SupplierName, query.Contains, "\\")
                     || d.SupplierTaxId != null && EF.Functions.ILike(d.SupplierTaxId, query.Contains, "\\"))
            .OrderByDescending(d => d.IssueDate)
            .Take(query.Limit)
            .Select(d => new { d.Id, d.Number, d.SupplierNumber, d.SupplierName })
            .ToListAsync(cancellationToken);

        // Each hit's title is the number followed by the supplier number in parentheses, its
        // second text is the supplier name, and its route is built from the document id.
        return list.Select(d => new SearchHit($"{d.Number} ({d.SupplierNumber})", d.SupplierName,
            $"finance/costs/{d.Id}")).ToList();
    }
}
