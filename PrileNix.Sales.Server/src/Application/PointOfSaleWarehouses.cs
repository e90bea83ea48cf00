/*
 * Lists points of sale with their warehouse sets as warehouse owners, delegates the current user's
 * warehouses to DocumentPoints, and moves a warehouse between points. Assignment loads every point
 * with its warehouses, finds the target and the current holder, takes the warehouse from the
 * holder, then adds it to the target.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// POS'ы как владельцы групп складов. `IWarehouseOwners.AssignAsync` переносит склад
/// от прежней точки к выбранной; склад по умолчанию точки перенести нельзя.
public sealed class PointOfSaleWarehouses(SalesDbContext db, DocumentPoints points)
    : IWarehouseOwners
{
    public async Task<IReadOnlyList<WarehouseOwner>> GetAsync(
        CancellationToken cancellationToken = default) =>
        (await db.PointsOfSale.AsNoTracking().Include(p => p.Warehouses)
            .OrderBy(p => p.Order).ThenBy(p => p.Code).ToListAsync(cancellationToken))
            .Select(p => new WarehouseOwner(p.Id, p.Code, p.Name, p.IsActive, p.WarehouseIds)).ToList();

    public Task<IReadOnlySet<Guid>> OfUserAsync(CancellationToken cancellationToken = default) =>
        points.WarehousesAsync(cancellationToken);

    public async Task AssignAsync(
        Guid warehouseId, Guid ownerId, CancellationToken cancellationToken = default)
    {
        // Points are loaded tracked, so the SetWarehouses changes below are persisted by
        // SaveChangesAsync.
        var all = await db.PointsOfSale.Include(p => p.Warehouses).ToListAsync(cancellationToken);
        var target = all.FirstOrDefault(p => p.Id == ownerId)
            ?? throw new DomainException("point_of_sale_unknown");
        var holder = all.FirstOrDefault(p => p.HasWarehouse(warehouseId));
        // A warehouse already held by the target is left alone.
        if (holder?.Id == target.Id) return;
        if (holder is not null)
        {
            // A point's default warehouse cannot be moved away; the error carries the holder's
            // name.
            if (holder.WarehouseId == warehouseId)
                throw new DomainException("warehouse_default_of_point", [holder.Name]);
            // The holder keeps its default and loses only this warehouse; this is saved before the
            // target gains it.
            holder.SetWarehouses(holder.WarehouseId, holder.WarehouseIds.Where(w => w != warehouseId).ToList());
            await db.SaveChangesAsync(cancellationToken);
        }
        // With no previous holder, the warehouse is simply appended to the target's list.
        target.SetWarehouses(target.WarehouseId, [.. target.WarehouseIds, warehouseId]);
        await db.SaveChangesAsync(cancellationToken);
    }
}
