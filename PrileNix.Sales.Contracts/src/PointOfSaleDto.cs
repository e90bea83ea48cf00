namespace PrileNix.Sales.Contracts;

/// <summary>A point of sale; its warehouse(s) and assigned users ride along.</summary>
public sealed record PointOfSaleDto(
    Guid Id,
    string Code,
    string Name,
    Guid WarehouseId,
    bool UseCompanyAddress,
    string Street,
    string PostalCode,
    string City,
    string Country,
    string Address,
    bool IsActive,
    int Order,
    IReadOnlyList<PointOfSaleUserDto> Users)
{
    /// <summary>The point's warehouses; empty until loaded.</summary>
    public IReadOnlyList<Guid> WarehouseIds { get; init; } = [];

    /// <summary>Whether the point may issue receipts.</summary>
    public bool IssuesReceipts { get; init; } = true;
}

/// <summary>One user assigned to a point of sale.</summary>
public sealed record PointOfSaleUserDto(Guid UserId, string UserName);

/// <summary>A point of sale the user can work in.</summary>
public sealed record MyPointOfSaleDto(Guid Id, string Code, string Name, Guid WarehouseId)
{
    /// <summary>The point's warehouses; empty until loaded.</summary>
    public IReadOnlyList<Guid> WarehouseIds { get; init; } = [];

    /// <summary>Whether the point may issue receipts.</summary>
    public bool IssuesReceipts { get; init; } = true;
}

/// <summary>A user's assigned points of sale and which one is the default.</summary>
public sealed record UserPointsOfSaleDto(IReadOnlyList<Guid> PointIds, Guid? DefaultId);

/// <summary>The user's whole point set — assignment and default in one save.</summary>
public sealed class SaveUserPointsOfSaleRequest
{
    /// <summary>
    /// Starts as an empty list rather than null, so a body that omits it carries no points.
    /// </summary>
    public List<Guid> PointIds { get; set; } = [];
    /// <summary>
    /// Null means no default point is chosen.
    /// </summary>
    public Guid? DefaultId { get; set; }
}

/// <summary>The point-of-sale card body.</summary>
public sealed class SavePointOfSaleRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// If left unset, this is Guid.Empty, not null.
    /// </summary>
    public Guid WarehouseId { get; set; }
    /// <summary>Warehouses serving the point beyond its own — primary comes from the field above.</summary>
    public List<Guid> WarehouseIds { get; set; } = [];
    public bool UseCompanyAddress { get; set; } = true;
    /// <summary>
    /// Unlike Code and Name, these four address fields have no initializer and stay null unless
    /// set.
    /// </summary>
    public string Street { get; set; }
    public string PostalCode { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    /// <summary>
    /// A new card starts out active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int Order { get; set; }
    /// <summary>Whether the point may issue receipts.</summary>
    public bool IssuesReceipts { get; set; } = true;
    /// <summary>
    /// Starts empty, so a body without users carries none rather than null.
    /// </summary>
    public List<Guid> UserIds { get; set; } = [];
}
