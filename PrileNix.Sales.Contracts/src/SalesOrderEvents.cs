/*
 * Immutable event records for a sales order's confirmation, shipment, short closing, cancellation
 * and reservation expiry, each deriving from DomainEvent and carrying the order's id and number.
 */
using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

public sealed record SalesOrderEventLine(Guid ProductId, decimal Quantity);

public sealed record SalesOrderConfirmedEvent(Guid OrderId, string Number, Guid CustomerId, Guid WarehouseId,
    IReadOnlyList<SalesOrderEventLine> Lines) : DomainEvent;

public sealed record SalesOrderShippedEvent(Guid OrderId, string Number, Guid StockMovementId, bool Completed, IReadOnlyList<SalesOrderEventLine> Lines) : DomainEvent;

/// <summary>
/// Missing reuses the line record, a product id with a decimal quantity.
/// </summary>
public sealed record SalesOrderClosedShortEvent(Guid OrderId, string Number, IReadOnlyList<SalesOrderEventLine> Missing) : DomainEvent;

public sealed record SalesOrderCancelledEvent(Guid OrderId, string Number) : DomainEvent;

/// <summary>
/// ConfirmedById is nullable, so this event may carry no id.
/// </summary>
public sealed record SalesOrderReservationExpiredEvent(Guid OrderId, string Number, Guid? ConfirmedById) : DomainEvent;
