namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// The eligible FA value set: one VAT-bearing sales document with line net/VAT/gross
/// and the xsi:type-relevant fields. The document is eligible when
/// <see cref="Problem"/> is null.
/// </summary>
public sealed record FaSale(
    string Kind,
    PrileNix.Sales.Contracts.SalesDocumentType Type,
    string Number,
    DateOnly IssueDate,
    string Currency,
    FaSaleBuyer Buyer,
    decimal Net,
    decimal Vat,
    decimal Gross,
    IReadOnlyList<FaSaleLine> Lines,
    DateOnly? DueDate,
    string? PaymentForm,
    decimal Paid,
    string? ExemptionBasis,
    string? CorrectedNumber,
    string? CorrectedKsefNumber,
    string? CorrectionPeriod,
    string? CorrectionReason,
    string? OrderNumber,
    (string Code, string? Value)? Problem)
{
    /// <summary>
    /// Outside the positional constructor, so it stays false unless set in an object initializer or
    /// a with-expression; record equality still compares it.
    /// </summary>
    public bool SplitPayment { get; init; }
}
