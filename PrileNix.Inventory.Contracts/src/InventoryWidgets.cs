namespace PrileNix.Inventory.Contracts;

/// <summary>Widget keys and endpoint paths exported by Inventory for the remote-widget module.</summary>
public static class InventoryWidgets
{
    /// <summary>Stock widget key.</summary>
    public const string Stock = "inventory.stock";

    /// <summary>Warehouse dropdown options.</summary>
    public const string WarehouseOptions = "api/inventory/warehouses/options";
}
