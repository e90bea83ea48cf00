/*
 * Domain event for a cancelled sales document; Deleted stays false unless callers pass it.
 */
using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentCancelledEvent(
    Guid DocumentId,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    Guid? OrderId,
    bool Deleted = false) : DomainEvent;
