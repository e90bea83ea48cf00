using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// A fiscal receipt was recorded for a standalone sales document.
/// </summary>
public sealed record SalesFiscalReceiptRecordedEvent(
    Guid DocumentId,
    string Number,
    SalesDocumentType Type,
    string? FiscalNumber,
    string PrinterUniqueNumber) : DomainEvent
{
    /// <summary>
    /// Defaults to an empty list rather than null when the publisher sets no flags.
    /// </summary>
    public IReadOnlyList<string> Flags { get; init; } = [];
}
