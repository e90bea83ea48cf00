/*
 * Record holding a new delivery address as five positional strings, compared by value.
 */
namespace PrileNix.Sales.Contracts;

public sealed record NewDeliveryAddress(
    string Name,
    string Street,
    string PostalCode,
    string City,
    string Country);
