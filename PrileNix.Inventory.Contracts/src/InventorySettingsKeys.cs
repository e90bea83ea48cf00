namespace PrileNix.Inventory.Contracts;

/// <summary>System settings keys owned by Inventory.</summary>
public static class InventorySettingsKeys
{
    /// <summary>System settings block.</summary>
    public const string Settings = "inventory";

    /// <summary>Whether issues may drive stock below zero.</summary>
    public const string IssueBelowZero = "issue.below_zero";
}
