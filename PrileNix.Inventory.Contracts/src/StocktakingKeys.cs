namespace PrileNix.Inventory.Contracts;

/// <summary>Shared inventory stocktaking keys.</summary>
public static class StocktakingKeys
{
    /// <summary>Inventory stocktaking document type.</summary>
    public const string DocumentType = "inventory.stocktaking";

    /// <summary>Reference type for document numbering and stock movement links.</summary>
    public const string Reference = "inventory.stocktaking";

    /// <summary>Stock movement reason code.</summary>
    public const string Reason = "INW";

    /// <summary>Print code.</summary>
    public const string Print = "inventory.stocktaking";

    /// <summary>Automation code executed after approval.</summary>
    public const string ApprovedAutomation = "inventory.stocktaking.approved";
}
