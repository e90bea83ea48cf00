using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Application;

/// <summary>
/// Effective (inherited) per-unit shipment tolerance per product: each product's
/// nearest ancestor-or-self category with a non-null <c>ShipmentTolerance</c>, taking the smallest
/// across the product's categories; a product whose whole chain defines none has no entry.
/// All categories load once and each category's tolerance falls back up its own parent chain.
/// </summary>
internal sealed class ShipmentTolerances : IShipmentTolerances
{
    private readonly CatalogDbContext _db;
    public ShipmentTolerances(CatalogDbContext db) => _db = db;

    public async Task<IReadOnlyDictionary<Guid, decimal>> GetAsync(
        IEnumerable<Guid> productIds, CancellationToken cancellationToken = default)
    {
        var ids = productIds.Distinct().ToList();

        var categories = await _db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentId, c.ShipmentTolerance })
            .ToDictionaryAsync(c => c.Id, cancellationToken);
        // When no category sets a tolerance, every product would be empty, so the link query is
        // skipped.
        if (categories.Values.All(c => c.ShipmentTolerance is null))
            return new Dictionary<Guid, decimal>();

        decimal? Effective(Guid categoryId)
        {
            Guid? step = categoryId;
            // The walk stops at a root or at a parent id not in the loaded set.
            while (step is { } id && categories.TryGetValue(id, out var category))
            {
                // The nearest set value wins, even when an ancestor sets a smaller one.
                if (category.ShipmentTolerance is { } tolerance) return tolerance;
                step = category.ParentId;
            }
            return null;
        }

        var links = await _db.ProductCategories.AsNoTracking()
            .Where(pc => ids.Contains(pc.ProductId))
            .ToListAsync(cancellationToken);

        // Min over decimal? skips nulls and is null only when every category of the product
        // resolves to nothing. For example, categories resolving to 2, null and 0.5 give 0.5.
        // Products with no links never form a group.
        return links.GroupBy(l => l.ProductId)
            .Select(g => (ProductId: g.Key, Tolerance: g.Min(l => Effective(l.CategoryId))))
            .Where(x => x.Tolerance is not null)
            .ToDictionary(x => x.ProductId, x => x.Tolerance!.Value);
    }
}
