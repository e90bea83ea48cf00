/*
 * Two positional records describing a sales document cancellation: who cancelled it, when and why,
 * and which document and lines it affected.
 */
namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentCancelDto(DateTimeOffset At, string By, string Reason);

public sealed record SalesDocumentCancellation(
    Guid DocumentId,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    Guid? OrderId,
    IReadOnlyList<Guid> LineIds);
