/*
 * Immutable records for shipping against an order: per-product quantities with tolerance bounds,
 * the order with its over-shipment mode and lines, and a shipment result.
 */
namespace PrileNix.Sales.Contracts;

public sealed record OrderShipmentLineDto(Guid ProductId, string ProductCode, string Name, string UnitCode, int UnitPrecision,
    decimal Ordered, decimal Shipped, decimal Open, decimal Reserved, decimal TolerancePercent, decimal MaxQuantity, decimal MinQuantity)
{
    /// <summary>
    /// Set through an initializer rather than the constructor, so it stays empty unless assigned.
    /// </summary>
    public string UnitName { get; init; } = "";
}

public sealed record OrderShipmentDto(Guid OrderId, string Number, SalesOrderStatus Status, ShipmentOverMode OverMode, IReadOnlyList<OrderShipmentLineDto> Lines);

public sealed record OrderShipmentResult(Guid MovementId, string? MovementNumber, bool Completed);
