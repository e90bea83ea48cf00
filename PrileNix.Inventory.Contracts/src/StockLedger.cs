/*
 * Records carrying product quantities, stock document references and reservation outcomes.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record StockQuantity(Guid ProductId, decimal Quantity);

public sealed record StockReference(string Type, Guid Id, string? Number = null)
{
    /// <summary>
    /// Number is ignored, so matching Type and Id suffice.
    /// </summary>
    public bool Equals(StockReference? other) => other is not null && Type == other.Type && Id == other.Id;

    public override int GetHashCode() => HashCode.Combine(Type, Id);
}

public sealed record StockReservationResult(Guid ProductId, decimal Requested, decimal Reserved)
{
    /// <summary>
    /// Requested 10 and Reserved 7 give Missing 3.
    /// </summary>
    public decimal Missing => Requested - Reserved;
}
