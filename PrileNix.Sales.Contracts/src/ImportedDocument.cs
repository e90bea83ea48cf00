namespace PrileNix.Sales.Contracts;

/// <summary>
/// One document as read out of another system's export.
/// </summary>
public sealed record ImportedDocument(
    string Source,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    Guid? CustomerId,
    string CustomerName,
    string? CustomerTaxId,
    string? CustomerAddress,
    string? PaymentMethod,
    DateOnly? DueDate,
    PriceBasis PriceBasis,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    IReadOnlyList<ImportedDocumentLine> Lines)
{
    /// <summary>Who issued this document in the source system.</summary>
    public string? IssuedBy { get; init; }

    /// <summary>Free text carried with the document.</summary>
    public string? Notes { get; init; }

    /// <summary>The customer's own order number.</summary>
    public string? CustomerOrderNumber { get; init; }

    /// <summary>Number of the document this one corrects.</summary>
    public string? CorrectedNumber { get; init; }

    /// <summary>KSeF number this document was issued under.</summary>
    public string? KsefNumber { get; init; }

    /// <summary>Split payment flag.</summary>
    public bool SplitPayment { get; init; }

    /// <summary>KSeF date of the document.</summary>
    public DateOnly? KsefDate { get; init; }

    /// <summary>Known fully paid.</summary>
    public bool Settled { get; init; }

    /// <summary>
    /// Payment already recorded against the source document outside this CRM.
    /// </summary>
    public decimal PaidElsewhere { get; init; }

    /// <summary>
    /// The document this one corrects.
    /// </summary>
    public Guid? CorrectedDocumentId { get; init; }

    /// <summary>
    /// Free-text basis of VAT exemption.
    /// </summary>
    public string? ExemptionBasis { get; init; }
}
