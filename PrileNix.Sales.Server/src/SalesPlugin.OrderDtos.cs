/*
 * Turns sales orders into DTOs by loading customer names, warehouses, catalog snapshots and linked
 * documents once for the whole batch, then handing those shared lookups to ToOrderDto for each
 * order.
 */
namespace PrileNix.Sales.Server;

using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Catalog.Contracts;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

public sealed partial class SalesPlugin : IServerPlugin
{
    internal static async Task<List<SalesOrderDto>> ToDtosAsync(
        List<SalesOrder> orders, SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct)
    {
        // Distinct keeps each customer ID once in the query's Contains filter.
        List<Guid> customerIds = [.. orders.Select(o => o.CustomerId).Distinct()];
        Dictionary<Guid, string> customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        IReadOnlyDictionary<Guid, WarehouseSnapshot> warehouses = await stock.GetWarehousesAsync(ct);
        IReadOnlyDictionary<Guid, ProductSnapshot> catalog = await products.GetAsync(orders.SelectMany(o => o.Lines).Select(l => l.ProductId), ct);
        // IDs are cast to nullable so Contains matches the nullable document OrderId.
        List<Guid?> orderIds = [.. orders.Select(o => (Guid?)o.Id)];
        // Cancelled documents are left out; sorting by IssuedAt gives each order's links in issue
        // order, which ToLookup keeps.
        var links = await db.Documents.AsNoTracking()
            .Where(d => orderIds.Contains(d.OrderId) && d.CancelledAt == null)
            .OrderBy(d => d.IssuedAt)
            .Select(d => new { d.OrderId, Link = new SalesDocumentLinkDto(d.Id, d.Number, d.Type, d.IssuedAt, d.GrossTotal) })
            .ToListAsync(ct);
        // The Value access only meets documents the filter matched, so OrderId is never null here.
        ILookup<Guid, SalesDocumentLinkDto> documents = links.ToLookup(d => d.OrderId!.Value, d => d.Link);
        return [.. orders.Select(o => ToOrderDto(o, customers, warehouses, catalog, documents))];
    }
}
