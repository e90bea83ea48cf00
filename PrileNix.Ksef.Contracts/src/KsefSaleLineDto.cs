namespace PrileNix.Ksef.Contracts;

/// <summary>
/// Jedna pozycja sprzedaży KSeF w modelu wspólnym.
/// </summary>
public sealed record KsefSaleLineDto(
    int Index,
    string Name,
    string? Code,
    string? Gtin,      // kod EAN/GTIN wzięty z faktury
    string? Unit,
    decimal Quantity,
    decimal NetPrice,   // cena netto z faktury
    string? VatCode,
    decimal Net,
    decimal Vat,
    bool FromInvoice,
    KsefSaleMatch Match,
    Guid? ProductId,
    string? ProductName);
