using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// TypeList silently drops entries in Types that do not parse, so an unknown name narrows the list
/// instead of failing. The list is rebuilt on every read.
/// </summary>
public sealed class MovementReason
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Comma-separated <see cref="StockMovementType"/> values.</summary>
    public string Types { get; set; } = "";

    public int Order { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>The movement kinds this reason may carry, parsed back from <see cref="Types"/>.</summary>
    public IReadOnlyList<StockMovementType> TypeList =>
        Types.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => Enum.TryParse<StockMovementType>(t, out var v) ? v : (StockMovementType?)null)
            .OfType<StockMovementType>()
            .ToList();
}
