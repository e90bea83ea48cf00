namespace PrileNix.Ksef.Contracts;

/// <summary>Faktura kosztowa pobrana (lub załadowana) z KSeF.</summary>
public sealed record KsefPurchaseDto(
    Guid Id,
    string KsefNumber,
    string? InvoiceNumber,
    string SellerNip,
    string SellerName,
    DateOnly IssueDate,
    decimal Net,
    decimal Vat,
    decimal Gross,
    string? Currency,
    KsefPurchaseStatus Status,
    Guid? CostDocumentId,
    string? CostDocumentNumber,
    string? RejectReason)
{
    /// <summary>Informacja o rezultacie.</summary>
    public string? Message { get; init; }

    /// <summary>True gdy faktura trafiła do kosztów zgodnie z regułą.</summary>
    public bool ByRule { get; init; }
}
