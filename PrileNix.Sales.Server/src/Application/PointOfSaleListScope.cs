/*
 * Returns SQL filter fragments that narrow list queries to the point of sale in the request's
 * X-Point-Of-Sale header. Documents and their lines keep rows of that point or of none, while
 * inventory movements keep rows touching the point's warehouses. A missing or non-GUID header, or
 * any other list key, gives no filter.
 */
using PrileNix.Sales.Server.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Scopes document/movement lists to the current request's Point of Sale.</summary>
public sealed class PointOfSaleListScope(SalesDbContext db, IHttpContextAccessor? http = null) : IListScope
{
    private static readonly HashSet<string> DocumentLists = new()
    {
        "sales.documents", "sales.documents-cancelled", "sales.documents-syvario-refunds"
    };

    private Guid? CurrentId => Guid.TryParse(http?.HttpContext?.Request.Headers["X-Point-Of-Sale"].ToString(), out var id) ? id : null;

    public async Task<ListScopeFilter?> FilterAsync(string listKey, CancellationToken cancellationToken)
    {
        if (CurrentId is not { } point) return null;
        if (DocumentLists.Contains(listKey))
            return new ListScopeFilter("{t}.\"PointOfSaleId\" = {0} OR {t}.\"PointOfSaleId\" IS NULL", [point]);
        if (listKey == "sales.document-lines")
            return new ListScopeFilter("EXISTS (SELECT 1 FROM sales.documents d WHERE d.\"Id\" = {t}.\"DocumentId\" AND (d.\"PointOfSaleId\" = {0} OR d.\"PointOfSaleId\" IS NULL))", [point]);
        if (listKey == "inventory.movements")
        {
            var warehouses = await db.Set<PointOfSaleWarehouse>().AsNoTracking().Where(w => w.PointOfSaleId == point).Select(w => w.WarehouseId).ToArrayAsync(cancellationToken);
            // A point with no linked warehouses returns null, which leaves movements unfiltered
            // rather than empty.
            return warehouses.Length == 0 ? null : new ListScopeFilter(
                "{t}.\"SourceWarehouseId\" = ANY({0}) OR {t}.\"TargetWarehouseId\" = ANY({0})", [warehouses]);
        }
        return null;
    }
}
