using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Когда складской приход повышает доступный остаток — сообщает подтвердившему заказ,
/// что недостающий резерв можно дополнить: идентификаторы самих заказов события не несут,
/// поэтому источником служит каждый заказ склада с ещё не зарезервированными позициями.
/// </summary>
internal sealed class NotifyGoodsForMissingReservations(SalesDbContext db, IProductCatalog products,
        INotificationService notifications, IUserDirectory directory, IUnitOfWork unitOfWork)
    : IPostCommitEventHandler<StockMovementPostedEvent>
{
    public async Task HandleAsync(StockMovementPostedEvent movement, CancellationToken cancellationToken)
    {
        // Quantities are summed per product, so several lines of one product net out: +5 and −2
        // give 3.
        var received = movement.Lines.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        // A movement whose every product totals zero or less adds no stock, so nothing is
        // announced.
        if (received.Values.All(q => q <= 0)) { return; }

        // Only the receiving warehouse gains stock.
        if (movement.TargetWarehouseId is not { } warehouseId) { return; }
        // The states in which a held reservation still lacks stock.
        var states = new[] { OrderReservationState.NeedsMore, OrderReservationState.Expired };
        var productIds = received.Keys.ToList();
        // Product ids with a non-positive total still reach the query; the line filter below drops
        // them. MissingQuantity is computed, so it is checked after loading.
        var candidates = await db.Orders.AsNoTracking()
            .Include(o => o.Lines)
            .Where(o => o.WarehouseId == warehouseId && states.Contains(o.ReservationState)
                        && o.Lines.Any(l => productIds.Contains(l.ProductId)))
            .ToListAsync(cancellationToken);
        if (candidates.Count == 0) { return; }

        // The catalog is queried only once some order matches.
        var codes = (await products.GetAsync(productIds, cancellationToken))
            .ToDictionary(p => p.Key, p => p.Value.Code);
        var requests = new List<NotificationRequest>();
        foreach (var order in candidates)
        {
            // Only lines whose product gained stock in this movement are listed.
            var lines = order.Lines.Where(l => l.MissingQuantity > 0 && received.GetValueOrDefault(l.ProductId) > 0)
                .ToList();
            if (lines.Count == 0) { continue; }

            // The person who confirmed the order is told; without an active one nothing is sent.
            var recipient = await OrderPeople.RecipientAsync(directory, order.ConfirmedById, cancellationToken);
            if (recipient is null) { continue; }
            // Products missing from the catalog snapshot show as "?".
            var hit = string.Join(", ", lines.Select(l => codes.GetValueOrDefault(l.ProductId, "?")));
            const string template = "sales.reservation_stock_arrived";
            requests.Add(new NotificationRequest
            {
                Template = template,
                Recipient = recipient,
                Parameters = new Dictionary<string, string>
                {
                    ["number"] = order.Number, ["products"] = hit, ["movement"] = movement.Number,
                },
                Reference = $"{template}:{order.Id}:{movement.MovementId}"
            });
        }
        // All requests are queued in one unit of work.
        await unitOfWork.ExecuteAsync(async ct =>
        {
            foreach (var request in requests)
            {
                await notifications.EnqueueAsync(request, ct);
            }
        }, cancellationToken);
    }
}
