using PrileNix.Domain;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// Current balance of one product in one warehouse: the cached roll-up of the
/// document ledger. Available is OnHand minus Reserved.
/// </summary>
public sealed class StockLevel : AggregateRoot
{
    /// <summary>
    /// Parameterless constructor used only when the row is materialized; it leaves both ids empty
    /// and every quantity at zero.
    /// </summary>
    private StockLevel() { }

    public StockLevel(Guid warehouseId, Guid productId)
    {
        WarehouseId = warehouseId;
        ProductId = productId;
    }

    public Guid WarehouseId { get; private set; }

    public Guid ProductId { get; private set; }

    public decimal OnHand { get; private set; }

    public decimal Reserved { get; private set; }

    /// <summary>
    /// This can go negative after a below-stock issue. With OnHand 5 and Reserved 3, issuing 4
    /// below stock leaves OnHand 1 and Available -2.
    /// </summary>
    public decimal Available => OnHand - Reserved;

    /// <summary>
    /// Concurrency token for the database write.
    /// </summary>
    public uint RowVersion { get; private set; }

    public void Receive(decimal quantity) => OnHand += Guard.Positive(quantity, "Quantity");

    /// <summary>
    /// Decreases stock. With <c>belowStock</c> the shortfall is allowed,
    /// letting stock go negative; otherwise the quantity must be available.
    /// </summary>
    public void Issue(decimal quantity, bool belowStock)
    {
        if (belowStock)
        {
            IssueBelowStock(quantity);
        }
        else
        {
            Issue(quantity);
        }
    }

    public void Issue(decimal quantity)
    {
        Guard.Positive(quantity, "Quantity");
        // Checked against Available, not OnHand, so a plain issue cannot take reserved goods. With
        // OnHand 10 and Reserved 8, Issue(3) fails.
        if (quantity > Available)
        {
            throw new DomainException("insufficient_stock", Available, quantity);
        }
        OnHand -= quantity;
    }

    /// <summary>
    /// Decreases stock without checking availability first.
    /// May drive the position below zero.
    /// </summary>
    public void IssueBelowStock(decimal quantity) => OnHand -= Guard.Positive(quantity, "Quantity");

    public void Reserve(decimal quantity)
    {
        Guard.Positive(quantity, "Quantity");
        if (quantity > Available)
        {
            throw new DomainException("insufficient_stock", Available, quantity);
        }
        Reserved += quantity;
    }

    /// <summary>
    /// Releases a reservation. Fails rather than driving <see cref="Reserved"/>
    /// negative - that would make <see cref="Available"/> exceed <see cref="OnHand"/>.
    /// </summary>
    public void Release(decimal quantity)
    {
        Guard.Positive(quantity, "Quantity");
        if (quantity > Reserved)
        {
            throw new DomainException("reservation_exceeded", Reserved, quantity);
        }
        Reserved -= quantity;
    }

    public void IssueReserved(decimal quantity, bool belowStock = false)
    {
        Guard.Positive(quantity, "Quantity");
        if (quantity > Reserved)
        {
            throw new DomainException("reservation_exceeded", Reserved, quantity);
        }
        // Checked against OnHand rather than Available because the quantity is already part of
        // Reserved. The reported figure is clamped at zero.
        if (quantity > OnHand && !belowStock)
        {
            throw new DomainException("insufficient_stock", Math.Max(0, OnHand), quantity);
        }
        // Both fall by the same amount, so Available is unchanged. OnHand 10 and Reserved 4, then
        // IssueReserved(4), gives 6 and 0, with Available still 6.
        Reserved -= quantity;
        OnHand -= quantity;
    }
}
