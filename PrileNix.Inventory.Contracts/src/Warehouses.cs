namespace PrileNix.Inventory.Contracts;

/// <summary>
/// A warehouse as the list and the pickers show it. Address is the effective address in one line;
/// the init members carry the owner and whether the current user may use the warehouse.
/// </summary>
public sealed record WarehouseDto(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    bool UseCompanyAddress,
    string? Street,
    string? PostalCode,
    string? City,
    string? Country,
    string Address)
{
    public Guid? OwnerId { get; init; }
    public string? OwnerName { get; init; }
    /// <summary>The warehouse has no owner or an inactive one while owners apply.</summary>
    public bool Blocked { get; init; }
    public bool CanUse { get; init; }
}

/// <summary>Create/edit form of a warehouse. New warehouses default to active.</summary>
public sealed class SaveWarehouseRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool UseCompanyAddress { get; set; }
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    /// <summary>Owner to assign; null leaves the current assignment as it is.</summary>
    public Guid? OwnerId { get; set; }
}

/// <summary>Owners offered for warehouses; Used is false when no module applies owners.</summary>
public sealed record WarehouseOwnersDto(bool Used, IReadOnlyList<WarehouseOwnerOption> Options);

public sealed record WarehouseOwnerOption(Guid Id, string Name);
