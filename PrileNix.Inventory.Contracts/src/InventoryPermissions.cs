/*
 * Declares the inventory permission keys as string constants and, in All, the eleven definitions
 * that publish them: the nine keys declared here plus two stocktaking keys, each paired with a
 * text key and the "Menu.Inventory" group.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Inventory.Contracts;

public static class InventoryPermissions
{
    /// <summary>
    /// Each text key in All is "Permission." followed by the constant's string, so changing a value
    /// here also needs its text key in All changed to match.
    /// </summary>
    public const string ViewStock = "inventory.stock.view";
    public const string ViewMovements = "inventory.movements.view";
    public const string PostMovements = "inventory.movements.post";
    public const string EditMovements = "inventory.movements.edit";
    public const string EditPostedMovements = "inventory.movements.edit-posted";
    public const string ManageWarehouses = "inventory.warehouses.manage";
    public const string ManageInternal = "inventory.internal.manage";
    public const string WriteOff = "inventory.write-off";
    public const string AnyWarehouse = "inventory.any_warehouse";

    /// <summary>
    /// A constant above becomes a defined permission by its entry here; all nine of them have one.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(ViewStock, "Permission.inventory.stock.view", "Menu.Inventory"),
        new(ViewMovements, "Permission.inventory.movements.view", "Menu.Inventory"),
        new(PostMovements, "Permission.inventory.movements.post", "Menu.Inventory"),
        new(EditMovements, "Permission.inventory.movements.edit", "Menu.Inventory"),
        new(EditPostedMovements, "Permission.inventory.movements.edit-posted", "Menu.Inventory"),
        new(ManageWarehouses, "Permission.inventory.warehouses.manage", "Menu.Inventory"),
        new(ManageInternal, "Permission.inventory.internal.manage", "Menu.Inventory"),
        new(WriteOff, "Permission.inventory.write-off", "Menu.Inventory"),
        new(AnyWarehouse, "Permission.inventory.any_warehouse", "Menu.Inventory"),
        new(StocktakingPermissions.Manage, "Permission.inventory.stocktaking.manage", "Menu.Inventory"),
        new(StocktakingPermissions.Approve, "Permission.inventory.stocktaking.approve", "Menu.Inventory"),
    ];
}
