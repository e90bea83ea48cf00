/*
 * Carries one incoming invoice: seller details, number, dates, amounts, KSeF number, totals, lines
 * and a Taken flag.
 */
namespace PrileNix.Finance.Contracts;

public sealed record IncomingInvoiceDto(
    string Source,
    Guid Id,
    string? SellerNip,
    string? SellerName,
    string? SellerStreet,
    string? SellerPostalCode,
    string? SellerCity,
    string InvoiceNumber,
    DateOnly IssueDate,
    DateOnly? DueDate,
    string? Currency,
    string? KsefNumber,
    decimal Net,
    decimal Vat,
    decimal Gross,
    IReadOnlyList<CostLineRequest> Totals,
    IReadOnlyList<IncomingInvoiceLine> Lines,
    bool Taken)
{
    /// <summary>
    /// This property sits outside the positional parameters, so it defaults to false unless an
    /// object initializer or a with-expression sets it.
    /// </summary>
    public bool SplitPayment { get; init; }
}
