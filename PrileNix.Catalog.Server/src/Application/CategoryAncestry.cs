/*
 * For a set of products, maps each product to every category it is linked to plus all ancestors of
 * those categories, each with the fewest parent steps from a directly linked category. The
 * product-category links are queried first, and the full category parent map is loaded only when
 * at least one link exists. Each link then walks upward in memory.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Infrastructure;

namespace PrileNix.Catalog.Server.Application;

internal sealed class CategoryAncestry(CatalogDbContext db) : ICategoryAncestry
{
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<Guid, int>>> GetAsync(
        IEnumerable<Guid> productIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped before they go into the query's Contains filter.
        var ids = productIds.Distinct().ToList();

        List<ProductCategory> links = await db.ProductCategories.AsNoTracking()
            .Where(pc => ids.Contains(pc.ProductId))
            .ToListAsync(cancellationToken);

        // Products with no links never appear as keys in the result.
        if (links.Count == 0) return new Dictionary<Guid, IReadOnlyDictionary<Guid, int>>();

        // An adjacency map of the category tree is loaded once and the
        // ancestry is walked in memory.
        Dictionary<Guid, Guid?> parents = await db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentId })
            .ToDictionaryAsync(c => c.Id, c => c.ParentId, cancellationToken);

        return links.GroupBy(l => l.ProductId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var distances = new Dictionary<Guid, int>();
                    foreach (ProductCategory link in g)
                    {
                        var current = (Guid?)link.CategoryId;
                        var depth = 0;

                        while (current is { } id)
                        {
                            // An unknown id ends that walk, so it and anything above it are not
                            // recorded.
                            if (!parents.TryGetValue(id, out Guid? parent)) break; // orphaned reference

                            // Keeps the smallest depth. If a product links to A, whose parent is
                            // B, and also links to B directly, B is stored as 0, not 1.
                            if (!distances.TryGetValue(id, out var seenAt) || depth < seenAt)
                                distances[id] = depth;

                            current = parent;
                            depth++;

                            // A walk of more steps than there are categories must revisit one, so
                            // this ends any loop in the parent chain.
                            if (depth > parents.Count) break; // cycle guard
                        }
                    }

                    return (IReadOnlyDictionary<Guid, int>)distances;
                });
    }
}
