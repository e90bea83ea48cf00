using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Когда складской приход повышает доступный остаток — сообщает операторам и отправителям,
/// что отложенные заказы можно распределить: идентификаторы самих заказов события не несут,
/// поэтому источником служит каждый заказ с ещё не распределёнными позициями.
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

        var warehouseId = movement.WarehouseId;
        var states = new[] { OrderReservationState.Exhausted, OrderReservationState.Partial };
        var productIds = received.Keys.ToList();
        // Product ids with a non-positive total still reach the query; the line filter below drops
        // them.
        var candidates = await db.Orders
            .Include(o => o.Lines)
            .Where(o => o.WarehouseId == warehouseId && states.Contains(o.ReservationState)
                        && o.Lines.Any(l => l.MissingQuantity > 0 && productIds.Contains(l.ProductId)))
            .ToListAsync(cancellationToken);
        if (candidates.Count == 0) { return; }

        // The catalog is queried only once some order matches.
        var codes = (await products.GetSnapshotsAsync(productIds, cancellationToken))
            .ToDictionary(p => p.Key, p => p.Value.Code);
        var requests = new List<NotificationRequest>();
        foreach (var order in candidates)
        {
            // Only lines whose product gained stock in this movement are listed.
            var lines = order.Lines.Where(l => l.MissingQuantity > 0 && received.GetValueOrDefault(l.ProductId) > 0)
                .ToList();
            if (lines.Count == 0) { continue; }

            var sender = await OrderPeople.RecipientAsync(directory, order.CreatedById, cancellationToken);
            // Products missing from the catalog snapshot show as "?".
            var hit = string.Join(", ", lines.Select(l => codes.GetValueOrDefault(l.ProductId, "?")));
            var parameters = new Dictionary<string, string>
            {
                ["order"] = order.DocumentNumber, ["date"] = order.OrderedOn.ToString("yyyy-MM-dd"),
                ["warehouse"] = movement.WarehouseId.ToString(), ["items"] = hit, ["ref"] = order.Id.ToString(),
            };
            VipChecks.AddColor(parameters, order.Color);
            // This request has no recipient and goes out even when the author has no active
            // account.
            requests.Add(new NotificationRequest(NotificationTemplates.ReceiptReservable, parameters,
                Channel: NotificationChannel.Telegram));

            if (sender is not null)
            {
                // The author's copy shares the same parameter dictionary, colour included.
                requests.Add(new NotificationRequest(NotificationTemplates.ReceiptReservable, parameters,
                    sender, Channel: NotificationChannel.Telegram));
            }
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
