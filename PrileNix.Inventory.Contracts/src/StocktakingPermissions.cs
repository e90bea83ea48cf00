namespace PrileNix.Inventory.Contracts;

/// <summary>Inventory stocktaking permissions.</summary>
public static class StocktakingPermissions
{
    /// <summary>Permission to create and edit draft stocktakings.</summary>
    public const string Manage = "inventory.stocktaking.manage";

    /// <summary>Permission to approve and cancel stocktakings.</summary>
    public const string Approve = "inventory.stocktaking.approve";
}
