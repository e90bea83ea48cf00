namespace PrileNix.Sales.Contracts;

/// Wynik sprawdzenia w VAT API: rejestry Regon, Krs + status VAT.
/// CheckedAt/RequestId sluza rekoncyliacji.
public sealed record CustomerRegistryInfo(
    string? Regon,
    string? Krs,
    CustomerVatStatus VatStatus,
    DateTimeOffset? CheckedAt,
    string? RequestId);
