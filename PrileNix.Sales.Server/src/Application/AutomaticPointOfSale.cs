using PrileNix.Sales.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Точка реализации по умолчанию: действующая точка, к которой привязан склад,
/// иначе единственная действующая.
/// </summary>
public sealed class AutomaticPointOfSale(SalesDbContext db) : IAutomaticPointOfSale
{
    public async Task<Guid?> GetAsync(Guid? warehouseId, CancellationToken cancellationToken)
    {
        var actual = await db.PointsOfSale.AsNoTracking()
            .Include(p => p.Warehouses).Where(p => p.IsActive).ToListAsync(cancellationToken);
        // A point bound to the warehouse wins, the first loaded if several. Otherwise exactly one
        // active point is needed; none or several give null.
        return (warehouseId is { } id ? actual.FirstOrDefault(p => p.HasWarehouse(id)) : null)?.Id
            ?? (actual.Count == 1 ? actual[0].Id : null);
    }
}
