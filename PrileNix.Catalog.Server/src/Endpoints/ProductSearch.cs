/*
 * Answers a global search by matching the product code or name case-insensitively against the
 * query's contains pattern. Codes that also match its starts-with pattern come first, then the
 * rest by code, capped at the query's limit.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Contracts.Server;

namespace PrileNix.Catalog.Server.Endpoints;

/// <summary>Global search contribution (ISearchProvider): products by SKU or name,
/// linking to the product tree.
/// </summary>
public sealed class ProductSearch(CatalogDbContext db) : ISearchProvider
{
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var rows = await db.Products.AsNoTracking()
            .Where(p => EF.Functions.ILike(p.Code, query.Contains, "\\") || EF.Functions.ILike(p.Name, query.Contains, "\\"))
            .OrderBy(p => !EF.Functions.ILike(p.Code, query.StartsWith, "\\")).ThenBy(p => p.Code) // exact SKU prefix first
            .Take(query.Limit)
            .Select(p => new { p.Id, p.Code, p.Name, p.IsActive })
            .ToListAsync(cancellationToken);
        // Each hit's text is code and name, its second value is null, and it links to the
        // catalog/products/{id} route.
        return rows.Select(p => new SearchHit(p.Code + " – " + p.Name, null, $"catalog/products/{p.Id}")).ToList();
    }
}
