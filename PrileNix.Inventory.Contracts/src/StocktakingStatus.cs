namespace PrileNix.Inventory.Contracts;

/// <summary>Stocktaking workflow state.</summary>
public enum StocktakingStatus
{
    /// <summary>Under preparation.</summary>
    Open,
    /// <summary>Counted without posting.</summary>
    Counted,
    /// <summary>Adjustments posted.</summary>
    Approved,
    /// <summary>Cancelled without effects.</summary>
    Cancelled
}
