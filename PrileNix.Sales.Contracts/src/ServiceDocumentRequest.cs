namespace PrileNix.Sales.Contracts;

/// <summary>
/// CustomerId and PointOfSaleId may be null, while SourceId is always required.
/// </summary>
public sealed record ServiceDocumentRequest(
    SalesDocumentType Type,
    Guid? CustomerId,
    Guid? PointOfSaleId,
    string? PaymentMethod,
    decimal PaidAmount,
    string? SourceType,
    Guid SourceId,
    string? SourceNumber,
    IReadOnlyList<ServiceDocumentLine> Lines)
{
    /// <summary>
    /// jawnie wskazane rozliczenia (Id) wchodzące w skład dokumentu. Domyślnie puste.
    /// </summary>
    public IReadOnlyList<Guid> OffsetSettlementIds { get; init; } = Array.Empty<Guid>();

    /// <summary>
    /// Opcjonalne daty okresu „za okres" od-do.
    /// </summary>
    public DateOnly? PeriodFrom { get; init; }

    /// <summary>
    /// Set independently of PeriodFrom, so either bound may be null on its own.
    /// </summary>
    public DateOnly? PeriodTo { get; init; }
}
