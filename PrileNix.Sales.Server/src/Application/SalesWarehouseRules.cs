/*
 * Checks that the current user may order from a given warehouse and throws a domain error listing
 * their allowed warehouses otherwise.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Пакет sales.orders.any_warehouse обходит границу точек: проверка определена одним общим
/// методом всех вызывающих команд и страниц.
/// </summary>
public sealed class SalesWarehouseRules(PointOfSaleService points, ICurrentUser user, IStockQuery stock,
    IHttpContextAccessor? http = null)
{
    public async Task EnsureOrderWarehouseAsync(Guid warehouseId, CancellationToken cancellationToken)
    {
        // The check is skipped when no user id is known.
        if (user.UserId is not { } actorId) return;
        // The check is also skipped without an HTTP principal, or when the principal holds the
        // any-warehouse permission claim.
        if (http?.HttpContext?.User is not ClaimsPrincipal principal || principal
            .HasClaim("permission", "sales.orders.any_warehouse")) return;
        var allowed = await points.WarehousesOfUserAsync(actorId, cancellationToken);
        // A null set from the point service means the user is unrestricted.
        if (allowed is null || allowed.Contains(warehouseId)) return;
        var warehouses = await stock.GetWarehousesAsync(cancellationToken);
        // Stock supplies the warehouse names; ids missing from it fall back to their Guid text.
        throw new DomainException("warehouse_not_of_user_points",
            string.Join(", ", allowed.Select(id => warehouses.TryGetValue(id, out var wh)
                ? wh.Name : id.ToString())));
    }
}
