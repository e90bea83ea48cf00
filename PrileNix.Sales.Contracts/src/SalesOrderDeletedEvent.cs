/*
 * Domain event for a deleted sales order, carrying its id and number.
 */
using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

public sealed record SalesOrderDeletedEvent(
    Guid OrderId,
    string Number) : DomainEvent;
