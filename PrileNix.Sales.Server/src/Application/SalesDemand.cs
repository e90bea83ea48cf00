/*
 * Builds per-product shortage totals for one warehouse from its sales orders. Warehouse and status
 * filtering runs in the database; grouping runs in memory on the loaded lines. Each result sums
 * missing quantity and counts distinct orders, so two short lines for one product in one order
 * count that order once.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class SalesDemand : ISalesDemand
{
    private readonly SalesDbContext db;

    /// <summary>
    /// The context is only read, and AsNoTracking keeps loaded orders out of its change tracker.
    /// </summary>
    public SalesDemand(SalesDbContext db) => this.db = db;

    // Активные и заблокированные заказы склада → недостача по товарам
    // (строки-услуги не учитываются).
    public async Task<IReadOnlyList<SalesShortage>> GetShortagesAsync(
        Guid warehouseId, CancellationToken cancellationToken = default)
        => (await this.db.Orders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.WarehouseId == warehouseId
                && (o.Status == SalesOrderStatus.Confirmed
                    || o.Status == SalesOrderStatus.PartiallyShipped))
            .ToListAsync(cancellationToken))
            .SelectMany(o => o.Lines.Where(l => !l.IsService && l.MissingQuantity > 0)
                .Select(l => (o.Id, l)))
            .GroupBy(x => x.l.ProductId)
            .Select(g => new SalesShortage(
                g.Key, warehouseId, g.Sum(x => x.l.MissingQuantity), g.Select(x => x.Id).Distinct().Count()))
            .ToList();
}
