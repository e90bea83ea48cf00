using PrileNix.Domain;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// One line of a stock movement - a kind of goods + a quantity. StockInventory
/// movements also record the value adjustment caused by the count.
/// </summary>
public sealed class StockMovementLine : Entity, INumberedLine
{
    private StockMovementLine() { }

    /// <summary>
    /// Builds a receipt, issue or inventory line. <paramref name="unitPrice"/>
    /// is the per-unit value the line carries: the receipt price, or the
    /// document price the issue is written off at.
    /// </summary>
    internal StockMovementLine(Guid productId, decimal quantity, decimal? unitPrice = null)
    {
        ProductId = productId;
        Quantity = Guard.Positive(quantity, "Quantity");
        // A negative price is rejected and null stays null. Otherwise the price is rounded to 4
        // places away from zero, so 1.23455 becomes 1.2346.
        UnitPrice = unitPrice is { } price ? Math.Round(Guard.NotNegative(price, "UnitPrice"), 4, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>Position within the document, 1-based.</summary>
    public int No { get; internal set; }

    public Guid ProductId { get; private set; }

    public decimal Quantity { get; private set; }

    /// <summary>Per-unit value at which the line moves; null where it carries no price.</summary>
    public decimal? UnitPrice { get; private set; }

    /// <summary>
    /// Change in the value of the position, for inventory lines only;
    /// positive when the count found more goods than the books.
    /// </summary>
    public decimal? ValueChange { get; private set; }

    /// <summary>
    /// True when the line stands for goods moving into the warehouse, the
    /// receiving side of an internal movement. The table records a
    /// non-negative quantity either way, so the direction would otherwise be
    /// lost.
    /// </summary>
    public bool Incoming { get; private set; }

    /// <summary>
    /// The quantity still passes the positive check in the constructor. Direction lives only in the
    /// Incoming flag.
    /// </summary>
    internal static StockMovementLine Internal(InternalLineData data) => new(data.ProductId, data.Quantity, data.UnitPrice)
    {
        Incoming = data.Incoming,
    };

    /// <summary>
    /// Builds an inventory line. <paramref name="quantity"/> must not be
    /// negative and may be <see langword="0"/> only when the line carries a
    /// non-zero value change.
    /// </summary>
    internal static StockMovementLine Correction(Guid productId, decimal quantity, decimal? unitPrice, decimal? valueChange)
    {
        // Zero quantity is accepted only as a value-only correction. For example, quantity 0 with
        // value change 12.5 passes, but 0 with a null or 0 change fails.
        if (quantity < 0 || (quantity == 0 && (valueChange is null or 0)))
        {
            throw new DomainException("correction_line_empty");
        }

        // The object initializer skips the constructor, so the positive-quantity guard does not
        // apply here. The value change is rounded to 2 places away from zero, so -3.455 becomes
        // -3.46.
        return new StockMovementLine
        {
            ProductId = productId,
            Quantity = quantity,
            UnitPrice = unitPrice is { } price ? Math.Round(Guard.NotNegative(price, "UnitPrice"), 4, MidpointRounding.AwayFromZero) : null,
            ValueChange = valueChange is not null ? Math.Round(valueChange.Value, 2, MidpointRounding.AwayFromZero) : null,
        };
    }
}

/// <summary>
/// A stock-inventory line: a product, its quantity, its per-unit price and
/// the value change found by the count.
/// </summary>
public sealed record CorrectionLineData(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitPrice = null,
    decimal? ValueChange = null);

/// <summary>
/// One stock-movement line addressed by product: what it moves, its per-unit
/// value and, for an internal movement, the direction of the move.
/// <paramref name="UnitPrice"/> carries the document price so an issue can be
/// written off at it.
/// </summary>
public sealed record InternalLineData(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitPrice,
    bool Incoming = false);
