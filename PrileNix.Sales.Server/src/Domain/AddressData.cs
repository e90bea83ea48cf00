namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// IsDefault true makes this the only default address; false never clears an existing one.
/// </summary>
public sealed record AddressData(string Name, string? Street, string? PostalCode, string? City,
    string? Country, string? Note, bool IsDefault)
{
}
