namespace PrileNix.Catalog.Contracts;

/// <summary>Katalogdagy bir önümçilik önümi.</summary>
public sealed record ExternalProductDetail(
    ExternalProduct Product,
    string Description,
    IReadOnlyList<ExternalProductImage> Images,
    IReadOnlyList<string> Barcodes,
    IReadOnlyList<Guid> CategoryIds);
