/*
 * Answers read-only inventory queries with no change tracking: stock levels for given products,
 * all warehouses with address lines, and per-product quantities issued from one warehouse since a
 * given time.
 */
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Inventory.Server.Application;

/// <summary>Calculates stock from maintained OnHand levels.</summary>
internal sealed class StockQuery(InventoryDbContext db, ICompanyProfile company) : IStockQuery
{
    public async Task<IReadOnlyList<StockSnapshot>> GetStockAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped before filtering. An empty input gives an empty list, and
        // products with no stock level rows are simply absent.
        var ids = productIds.Distinct().ToList();
        return await db.StockLevels.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId))
            .Select(l => new StockSnapshot(l.WarehouseId, l.ProductId, l.OnHand, l.Reserved))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<Guid, WarehouseSnapshot>> GetWarehousesAsync(CancellationToken cancellationToken = default)
    {
        var warehouses = await db.Warehouses.AsNoTracking().ToListAsync(cancellationToken);
        // Company info is fetched once and shared by every warehouse's EffectiveAddress call.
        var info = await company.GetAsync(cancellationToken);
        return warehouses.ToDictionary(w => w.Id, w => new WarehouseSnapshot(w.Id, w.Code, w.Name, w.IsActive, w.EffectiveAddress(info).Lines()));
    }

    /// <summary>
    /// Only posted Issue movements leaving this warehouse at or after from count. Line quantities
    /// are summed per product, so lines of 3 and 5 for one product give 8.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetIssuedAsync(
        Guid warehouseId, DateTimeOffset from, CancellationToken cancellationToken = default)
        => await db.StockMovements.AsNoTracking()
            .Where(m => m.Type == StockMovementType.Issue
                        && m.Status == StockMovementStatus.Posted
                        && m.SourceWarehouseId == warehouseId
                        && m.PostedAt >= from)
            .SelectMany(m => m.Lines)
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Sold = g.Sum(l => l.Quantity) })
            .ToDictionaryAsync(g => g.ProductId, g => g.Sold, cancellationToken);
}
