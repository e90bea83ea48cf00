/*
 * Handles an expired stock reservation by loading the referenced sales order and recording the
 * expiry on it. Events for other reference types, and unknown order ids, are ignored.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class MarkExpiredReservation(SalesDbContext db, TimeProvider clock)
    : IDomainEventHandler<StockReservationExpiredEvent>
{
    public async Task HandleAsync(StockReservationExpiredEvent expired, CancellationToken cancellationToken)
    {
        if (expired.ReferenceType != "SalesOrder") return;
        // AsSplitQuery loads lines and history as separate queries instead of one joined result.
        var order = await db.Orders
            .Include(o => o.Lines).Include(o => o.History)
            .AsSplitQuery().SingleOrDefaultAsync(o => o.Id == expired.ReferenceId, cancellationToken);
        // No save happens here, so the order's changes stay tracked on db.
        order?.ReservationExpiredFor(expired.ProductId, expired.Quantity, clock.GetUtcNow());
    }
}
