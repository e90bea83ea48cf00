namespace PrileNix.Ksef.Contracts;

/// <summary>
/// A sales document received from KSeF, with the invoice's own lines.
/// </summary>
public sealed record KsefSaleDetailDto(
    Guid Id,
    string KsefNumber,
    string InvoiceNumber,
    DateOnly IssueDate,
    DateOnly? DueDate,
    string Type,
    KsefSaleStatus Status,
    string Message,
    string BuyerName,
    string BuyerTaxId,
    string BuyerAddress,
    Guid? CustomerId,
    string CustomerName,
    decimal Net,
    decimal Vat,
    decimal Gross,
    decimal Paid,
    string CorrectedNumber,
    string Problem,
    bool NumberTaken,
    string ProposedNumber,
    string SettledBlock,
    KsefSaleMode DefaultMode,
    KsefSaleItems DefaultItems,
    bool ConsumerCards,
    IReadOnlyList<KsefSaleLineDto> Lines,
    IReadOnlyList<KsefSaleCreated> Created);
