using PrileNix.Contracts.Security;

namespace PrileNix.Finance.Contracts;

/// <summary>Pozycja kosztu: kod VAT, netto, VAT, brutto, rodzaj odliczenia i VAT do odliczenia.</summary>
public sealed record CostLineDto(
    string VatCode,
    decimal Net,
    decimal Vat,
    decimal Gross,
    VatDeduction Deduction,
    decimal DeductibleVat);

/// <summary>Metadane załącznika kosztu.</summary>
public sealed record CostAttachmentDto(
    string FileName,
    string ContentType,
    long Size);
