/*
 * Domain event for changed document notes, carrying only id and number.
 */
using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentNotesChangedEvent(Guid DocumentId, string Number) : DomainEvent;
