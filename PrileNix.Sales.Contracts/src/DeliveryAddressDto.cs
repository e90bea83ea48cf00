/*
 * Immutable delivery address record; only Note is nullable, IsDefault flags the default.
 */
namespace PrileNix.Sales.Contracts;

public sealed record DeliveryAddressDto(
    Guid Id,
    string Name,
    string Street,
    string PostalCode,
    string City,
    string Country,
    string? Note,
    bool IsDefault);
