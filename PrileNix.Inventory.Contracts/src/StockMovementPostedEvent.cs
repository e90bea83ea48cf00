/*
 * Domain event describing a posted stock movement: its identity, number, type, optional source and
 * target warehouses, and per-product quantity lines.
 */
using PrileNix.Contracts.Events;

namespace PrileNix.Inventory.Contracts;

public sealed record StockMovementPostedLine(Guid ProductId, decimal Quantity);

public sealed record StockMovementPostedEvent(
    Guid MovementId,
    string Number,
    StockMovementType Type,
    Guid? SourceWarehouseId,
    Guid? TargetWarehouseId,
    IReadOnlyList<StockMovementPostedLine> Lines) : DomainEvent;
