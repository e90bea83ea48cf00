/*
 * Finds customers whose name or e-mail matches the query's contains-pattern case-insensitively, or
 * whose tax ID contains the query's tax-ID digits once spaces, dashes and dots are removed. Hits
 * whose name matches the starts-with pattern come first, then all hits sort by name, capped at the
 * query limit.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Searches customers by name, e-mail or tax ID.</summary>
public sealed class CustomerSearch(SalesDbContext db) : ISearchProvider
{
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var digits = query.TaxIdDigits;
        // Ordering by the negated prefix match puts prefix hits first, because false sorts before
        // true.
        var rows = await db.Customers.AsNoTracking()
            .Where(c => EF.Functions.ILike(c.Name, query.Contains, "\\")
                     || c.Email != null && EF.Functions.ILike(c.Email, query.Contains, "\\")
                     || digits != null && c.TaxId != null && c.TaxId.Replace(" ", "").Replace("-", "").Replace(".", "").Contains(digits))
            .OrderBy(c => !EF.Functions.ILike(c.Name, query.StartsWith, "\\")).ThenBy(c => c.Name)
            .Take(query.Limit)
            .Select(c => new { c.Id, c.Name, c.TaxId, c.City })
            .ToListAsync(cancellationToken);
        // The subtitle joins tax ID and city, and the link carries the customer ID.
        return rows.Select(c => new SearchHit(c.Name, Join(c.TaxId, c.City), $"sales/customers/{c.Id}")).ToList();
    }

    internal static string? Join(params string?[] parts)
    {
        var values = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // For example, ("12-3", null) gives "12-3", and two blank parts give null.
        return values.Count == 0 ? null : string.Join(" · ", values);
    }
}
