namespace PrileNix.Inventory.Contracts;

/// <summary>Shared list definitions for Inventory.</summary>
public static class InventoryLists
{
    /// <summary>Warehouse list entity.</summary>
    public const string WarehouseEntity = "inventory.warehouse";

    /// <summary>Stock balance list entity.</summary>
    public const string StockLevelEntity = "inventory.stock-level";

    /// <summary>Stock widget projection.</summary>
    public const string Stock = "inventory.stock";

    /// <summary>Movement list entity.</summary>
    public const string MovementEntity = "inventory.movement";

    /// <summary>Movements list projection.</summary>
    public const string Movements = "inventory.movements";

    /// <summary>Movement manual flag column.</summary>
    public const string IsManualField = "IsManual";

    /// <summary>Movement has-corrections flag column.</summary>
    public const string HasCorrectionsField = "HasCorrections";
}
