using PrileNix.Domain;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// A hold on warehouse stock taken by an order or a sales order. It is deducted from the
/// availability of the product, so whoever sells cannot commit the same piece twice. The
/// reservation is <see cref="Status">Open</see> while <see cref="OpenQuantity"/> is still held;
/// consuming it removes it from the book, releasing or expiring it returns it there.
///
/// The reservation holds no reference to the order or the sales order — the reference is the
/// <see cref="StockReference"/> value object, its customer lives in the ERP and it is never
/// joined here. That is what keeps the warehouse independent of stakeholder management.
/// </summary>
public sealed class StockReservation : AggregateRoot
{
    private StockReservation()
    {
    }

    public StockReservation(Guid warehouseId, Guid productId, decimal quantity,
        StockReference reference, DateTimeOffset now, DateTimeOffset? expiresAt = null)
    {
        WarehouseId = warehouseId;
        ProductId = productId;
        // Guard.Positive rejects a zero or negative quantity before anything else is set.
        Quantity = Guard.Positive(quantity, nameof(Quantity));
        // The open part starts equal to the whole, and only Consume, Release and Expire lower it.
        OpenQuantity = quantity;
        ReferenceType = Guard.NotEmpty(reference.Type, nameof(ReferenceType));
        ReferenceId = reference.Id;
        // A blank number is stored as null and any other number is trimmed.
        ReferenceNumber = string.IsNullOrWhiteSpace(reference.Number) ? null : reference.Number.Trim();
        CreatedAt = now;
        ExpiresAt = expiresAt;
        Status = ReservationStatus.Active;
    }

    public Guid WarehouseId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>The quantity taken as a whole, kept for the record.</summary>
    public decimal Quantity { get; private set; }

    /// <summary>
    /// The quantity still held — this is what the availability check deducts. It shrinks as the
    /// reservation is consumed (pieces disappear one by one), is given back on release or expiry,
    /// and ends at zero with the reservation in the matching closed status.
    /// </summary>
    public decimal OpenQuantity { get; private set; }

    public string ReferenceType { get; private set; } = "";
    public Guid ReferenceId { get; private set; }
    public string? ReferenceNumber { get; private set; }
    public ReservationStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>Null when the reservation does not expire on its own.</summary>
    public DateTimeOffset? ExpiresAt { get; private set; }

    /// <summary>
    /// Plnění — a piece of the reservation has left together with its reference. Returns what
    /// was actually consumed: fulfilment never removes what was not held, because stock does not
    /// always cover exactly what is on the order.
    /// </summary>
    public decimal Consume(decimal requested)
    {
        // A closed reservation or a non-positive request takes nothing and returns 0, so a
        // repeated call after closing moves no stock.
        if (Status != ReservationStatus.Active || requested <= 0)
        {
            return 0;
        }

        // The take is capped at what is still held. For example, with 3 open and 5 requested, 3 is
        // taken and the caller is left with a shortfall of 2.
        var taken = Math.Min(requested, OpenQuantity);
        OpenQuantity -= taken;
        // Only a fully used reservation closes; a partly consumed one stays Open with the rest
        // still held.
        if (OpenQuantity == 0)
        {
            Status = ReservationStatus.Fulfilled;
        }

        return taken;
    }

    /// <summary>Uvolnění — the whole open part goes back to the warehouse, nothing left the stock.</summary>
    public decimal Release()
    {
        if (Status != ReservationStatus.Active)
        {
            return 0;
        }

        var released = OpenQuantity;
        OpenQuantity = 0;
        Status = ReservationStatus.Released;
        return released;
    }

    /// <summary>Prodloužení — push the expiration date out; an expired one cannot be revived.</summary>
    public void Extend(DateTimeOffset? until)
    {
        // This works only while Open. Passing null removes the expiry, so the reservation then
        // never expires on its own.
        if (Status == ReservationStatus.Active)
        {
            ExpiresAt = until;
        }
    }

    /// <summary>Expiration — returns the open part to the stock and raises the expiry event.</summary>
    public decimal Expire(DateTimeOffset now)
    {
        // It is due from the moment now reaches ExpiresAt. A reservation without ExpiresAt never
        // expires here.
        if (Status != ReservationStatus.Active || ExpiresAt is null || ExpiresAt.Value > now)
        {
            return 0;
        }

        var released = OpenQuantity;
        OpenQuantity = 0;
        Status = ReservationStatus.Expired;
        // Only expiry raises an event, and Release raises none. The event carries the quantity
        // returned to the stock.
        Raise(new StockReservationExpiredEvent(ReferenceType, ReferenceId, WarehouseId, ProductId, released));
        return released;
    }
}
