/*
 * Reserves, releases, extends, expires and issues warehouse stock for a reference, keeping
 * StockReservation rows and stock levels in step. Most operations run inside
 * unitOfWork.ExecuteAsync. Those that change reserved stock load a ledger of levels from
 * StockMovementService for the warehouse and product pairs involved, adjust each level through
 * ledger.For, and add or change reservation rows on the same context. Issues, receipts and returns
 * pass the stock change to StockMovementService.CreateAsync, together with a flag saying whether
 * reservations were consumed. Expiry handles each due reservation in a separate unit of work.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>Reserving and releasing stock against warehouse levels.</summary>
internal sealed class StockReservationService(InventoryDbContext db, StockMovementService movements, IUnitOfWork unitOfWork,
    TimeProvider clock) : IStockReservationService
{
    /// <inheritdoc />
    public Task ReserveAsync(StockReference reference, Guid warehouseId, IReadOnlyCollection<StockQuantity> quantities,
        CancellationToken cancellationToken = default) => unitOfWork.ExecuteAsync(async ct =>
    {
        // Warehouses and goods are checked before the ledger is loaded, so no level is touched for
        // ids that these calls reject.
        await movements.EnsureWarehousesAsync([warehouseId], ct)
            .ConfigureAwait(false);
        await movements.EnsureGoodsAsync(quantities.Select(q => q.ProductId), ct)
            .ConfigureAwait(false);

        var ledger = await movements.LoadLedgerAsync([warehouseId], quantities.Select(q => q.ProductId), ct)
            .ConfigureAwait(false);
        var now = clock.GetUtcNow();
        // Lines for the same product are summed, so one Reserve call and one reservation row cover
        // them all. For example, lines of 3 and 2 for one product give a single reservation of 5.
        foreach (var group in quantities.GroupBy(q => q.ProductId))
        {
            var quantity = group.Sum(q => q.Quantity);
            // The full quantity goes straight to Reserve with no clamping, unlike
            // ReserveAvailableAsync. Any limit on reserving more than is available comes from
            // Reserve itself.
            ledger.For(warehouseId, group.Key)
                .Reserve(quantity);
            db.StockReservations.Add(new StockReservation(warehouseId, group.Key, quantity, reference, now));
        }
        // The ledger creates levels for pairs that had no stored row. Adding ledger.Created here
        // puts those new levels into the context along with the reservations.
        db.StockLevels.AddRange(ledger.Created);
    }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<StockReservationResult>> ReserveAvailableAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, DateTimeOffset? expiresAt,
        CancellationToken cancellationToken = default) => unitOfWork.ExecuteAsync(async ct =>
    {
        await movements.EnsureWarehousesAsync([warehouseId], ct)
            .ConfigureAwait(false);
        await movements.EnsureGoodsAsync(quantities.Select(q => q.ProductId), ct)
            .ConfigureAwait(false);

        var ledger = await movements.LoadLedgerAsync([warehouseId], quantities.Select(q => q.ProductId), ct)
            .ConfigureAwait(false);
        var now = clock.GetUtcNow();
        var results = new List<StockReservationResult>();

        foreach (var group in quantities.GroupBy(q => q.ProductId))
        {
            var requested = group.Sum(q => q.Quantity);
            var level = ledger.For(warehouseId, group.Key);
            // Available is first floored at zero and then capped by the request. With 7 available
            // and 10 requested, 7 is reserved. With -2 available, 0 is reserved.
            var reserved = Math.Min(requested, Math.Max(0m, level.Available));

            // When nothing can be reserved, no row is added, but the product still gets a result
            // showing requested against reserved.
            if (reserved > 0m)
            {
                level.Reserve(reserved);
                db.StockReservations.Add(new StockReservation(warehouseId, group.Key, reserved, reference, now,
                    expiresAt));
            }

            results.Add(new StockReservationResult(group.Key, requested, reserved));
        }

        db.StockLevels.AddRange(ledger.Created);
        // The cast makes the lambda's return type match the IReadOnlyList result of the method.
        return (IReadOnlyList<StockReservationResult>)results;
    }, cancellationToken);

    /// <inheritdoc />
    public Task ExtendAsync(StockReference reference, DateTimeOffset? expiresAt,
        CancellationToken cancellationToken = default) => unitOfWork.ExecuteAsync(async ct =>
    {
        // Only active reservations for the reference are changed, and no stock level is loaded or
        // touched.
        var reservations = await ActiveReservations(reference).ToListAsync(ct)
            .ConfigureAwait(false);
        foreach (var reservation in reservations)
            reservation.Extend(expiresAt);
    }, cancellationToken);

    /// <inheritdoc />
    public Task ReleaseProductsAsync(StockReference reference, IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken = default) => unitOfWork.ExecuteAsync(async ct =>
    {
        var reservations = await ActiveReservations(reference)
            .Where(r => productIds.Contains(r.ProductId))
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // With nothing to release, the method returns early and skips the ledger load.
        if (reservations.Count == 0)
            return;

        // The ledger covers only the warehouse and product ids of the reservations that were
        // found, so it is never loaded for unrelated pairs.
        var ledger = await movements.LoadLedgerAsync(reservations.Select(r => r.WarehouseId),
                reservations.Select(r => r.ProductId), ct)
            .ConfigureAwait(false);
        foreach (var reservation in reservations)
        {
            // The value returned by Release goes back to the level only when it is positive. A
            // reservation that releases zero leaves stock unchanged.
            var released = reservation.Release();
            if (released > 0m)
                ledger.For(reservation.WarehouseId, reservation.ProductId)
                    .Release(released);
        }
    }, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<StockReservationSnapshot>> GetReservationsAsync(StockReference reference,
        CancellationToken cancellationToken = default) =>
        await db.StockReservations.AsNoTracking()
            .Where(r => r.ReferenceType == reference.Type && r.ReferenceId == reference.Id)
            .OrderBy(r => r.CreatedAt)
            .Select(r => new StockReservationSnapshot(r.ProductId, r.WarehouseId, r.Quantity, r.OpenQuantity, r.Status,
                r.ExpiresAt))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Selects up to max active reservations whose ExpiresAt has passed, earliest expiry first. The
    /// ids are read without tracking, and each reservation is then expired in its own unit of work.
    /// The return value counts only the reservations this call moved from Active to Expired.
    /// </summary>
    public async Task<int> ExpireDueAsync(int max, CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        var ids = await db.StockReservations
            .AsNoTracking()
            .Where(r => r.Status == ReservationStatus.Active && r.ExpiresAt != null && r.ExpiresAt <= now)
            .OrderBy(r => r.ExpiresAt)
            .Select(r => r.Id)
            .Take(max)
            .ToListAsync(cancellationToken);

        var expired = 0;
        foreach (var id in ids)
        {
            var changed = await unitOfWork.ExecuteAsync(async ct =>
            {
                // The reservation is reloaded with tracking inside the unit of work, so Expire
                // works on its current state rather than on the earlier read.
                var r = await db.StockReservations.SingleAsync(x => x.Id == id, ct);
                // Status is captured before Expire. A reservation that is no longer Active by this
                // point counts as 0, even if its status ends up Expired.
                var wasActive = r.Status == ReservationStatus.Active;
                // A fresh clock reading is used here instead of the now taken before the id query.
                var released = r.Expire(clock.GetUtcNow());
                if (released > 0m)
                {
                    // The ledger is loaded only when something was released, and only for this one
                    // warehouse and product pair.
                    var ledger = await movements.LoadLedgerAsync([r.WarehouseId], [r.ProductId], ct);
                    ledger.For(r.WarehouseId, r.ProductId).Release(released);
                }

                return wasActive && r.Status == ReservationStatus.Expired ? 1 : 0;
            }, cancellationToken);
            expired += changed;
        }

        return expired;
    }

    /// <inheritdoc />
    public Task ReleaseAsync(StockReference reference, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var reservations = await ActiveReservations(reference).ToListAsync(ct)
                .ConfigureAwait(false);
            if (reservations.Count == 0)
                return;

            var ledger = await movements.LoadLedgerAsync(reservations.Select(r => r.WarehouseId),
                    reservations.Select(r => r.ProductId), ct)
                .ConfigureAwait(false);
            foreach (var reservation in reservations)
            {
                var released = reservation.Release();
                if (released > 0m)
                    ledger.For(reservation.WarehouseId, reservation.ProductId)
                        .Release(released);
            }
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IssuedStock> IssueReservedAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, string? note = null, CancellationToken cancellationToken = default)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            // Reservations are ordered by CreatedAt, so each product's quantity is drawn from its
            // oldest reservations first.
            var reservations = await ActiveReservations(reference)
                .Where(r => r.WarehouseId == warehouseId)
                .OrderBy(r => r.CreatedAt)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var consumedByProduct = new Dictionary<Guid, decimal>();
            foreach (var group in quantities.GroupBy(q => q.ProductId))
            {
                // For each product, Consume is asked for what is still remaining, and its return
                // value is subtracted from that amount. If the first reservation returns 3 of a
                // requested 5, the next one is asked for 2.
                var remaining = group.Sum(q => q.Quantity);
                var consumed = 0m;
                foreach (var reservation in reservations.Where(r => r.ProductId == group.Key))
                {
                    var issued = reservation.Consume(remaining);
                    remaining -= issued;
                    consumed += issued;
                }

                // The amount recorded per product can be less than requested when active
                // reservations cover less than the issue.
                consumedByProduct[group.Key] = consumed;
            }

            // CreateAsync receives reservationsConsumed true along with the per-product consumed
            // amounts, so the movement can tell reserved stock apart from the rest.
            var movement = await movements.CreateAsync(StockMovementType.Issue, warehouseId, null, quantities,
                    true, note, reference, reservationsConsumed: true, ct, consumedByProduct)
                .ConfigureAwait(false);
            return new IssuedStock(movement.Id, movement.Number);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IssuedStock> IssueAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, string? note = null, CancellationToken cancellationToken = default) =>
        IssueAsync(reference, warehouseId, quantities, note, false, cancellationToken);

    /// <summary>
    /// Shares the private IssueAsync with the public IssueAsync, differing only in passing
    /// belowStock as true.
    /// </summary>
    public Task<IssuedStock> IssueBelowStockAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, string? note = null, CancellationToken cancellationToken = default) =>
        IssueAsync(reference, warehouseId, quantities, note, true, cancellationToken);

    /// <summary>
    /// Only the warehouse is checked here; validation of quantities is left to CreateAsync.
    /// Reservations are neither read nor consumed.
    /// </summary>
    private Task<IssuedStock> IssueAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, string? note, bool belowStock, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            await movements.EnsureWarehousesAsync([warehouseId], ct)
                .ConfigureAwait(false);
            var movement = await movements.CreateAsync(StockMovementType.Issue, warehouseId, null, quantities,
                    true, note, reference, reservationsConsumed: false, ct, belowStock: belowStock)
                .ConfigureAwait(false);
            return new IssuedStock(movement.Id, movement.Number);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IssuedStock> ReceiveAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, IReadOnlyDictionary<Guid, decimal> prices,
        string? note = null, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            await movements.EnsureWarehousesAsync([warehouseId], ct)
                .ConfigureAwait(false);
            // A receipt has no source warehouse and uses warehouseId as its destination, and the
            // prices are passed on to CreateAsync.
            var movement = await movements.CreateAsync(StockMovementType.Receipt, null, warehouseId, quantities,
                    true, note, reference, reservationsConsumed: false, ct, null, prices, true)
                .ConfigureAwait(false);
            return new IssuedStock(movement.Id, movement.Number);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IssuedStock> ReturnAsync(StockReference reference, Guid warehouseId,
        IReadOnlyCollection<StockQuantity> quantities, string? note = null, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            await movements.EnsureWarehousesAsync([warehouseId], ct)
                .ConfigureAwait(false);
            // Matches ReceiveAsync, except that null is passed in place of prices.
            var movement = await movements.CreateAsync(StockMovementType.Receipt, null, warehouseId, quantities,
                    true, note, reference, reservationsConsumed: false, ct, null, null, true)
                .ConfigureAwait(false);
            return new IssuedStock(movement.Id, movement.Number);
        }, cancellationToken);

    /// <summary>
    /// Shared filter for active reservations of a reference. It returns IQueryable, so the Where
    /// and OrderBy clauses callers add still run in the database.
    /// </summary>
    private IQueryable<StockReservation> ActiveReservations(StockReference reference) =>
        db.StockReservations.Where(r => r.ReferenceType == reference.Type && r.ReferenceId == reference.Id
            && r.Status == ReservationStatus.Active);
}
