/*
 * One document line: product, quantity, net price, VAT rate and an optional VAT code defaulting to
 * null.
 */
namespace PrileNix.Sales.Contracts;

public sealed record ServiceDocumentLine(
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal NetPrice,
    decimal VatRate,
    string? VatCode = null);
