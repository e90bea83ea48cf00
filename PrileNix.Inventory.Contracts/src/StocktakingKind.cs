namespace PrileNix.Inventory.Contracts;

/// <summary>Stocktaking scope.</summary>
public enum StocktakingKind
{
    /// <summary>Full warehouse stocktaking.</summary>
    Full,
    /// <summary>Selected products only.</summary>
    Partial
}
