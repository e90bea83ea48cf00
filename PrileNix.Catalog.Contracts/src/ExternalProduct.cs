/*
 * Immutable product record carrying its code, name, net price, VAT rate and VAT code, and a
 * service flag.
 */
namespace PrileNix.Catalog.Contracts;

public sealed record ExternalProduct(
    Guid Id,
    string Code,
    string Name,
    string? UnitCode,
    string? ShortDescription,
    string? Image,
    decimal NetPrice,
    decimal VatRate,
    string? VatCode,
    bool IsService);
