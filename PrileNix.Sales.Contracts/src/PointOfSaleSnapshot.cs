namespace PrileNix.Sales.Contracts;

public sealed record PointOfSaleSnapshot(
    Guid Id,
    string Code,
    string Name,
    bool IsActive)
{
    /// <summary>
    /// Address parts are optional. HasOwnAddress checks only Street and City, so a PostalCode or
    /// Country on its own does not count.
    /// </summary>
    public string? Street { get; init; }
    public string? PostalCode { get; init; }
    public string? City { get; init; }
    public string? Country { get; init; }

    /// <summary>jeśli ulica lub miasto punktu jest wypełnione.</summary>
    public bool HasOwnAddress => !string.IsNullOrWhiteSpace(Street)
                                 || !string.IsNullOrWhiteSpace(City);

    /// <summary>Id magazynu powiązanego z punktem sprzedaży.</summary>
    public Guid? WarehouseId { get; init; }
}
