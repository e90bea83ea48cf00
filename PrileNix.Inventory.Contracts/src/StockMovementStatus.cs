namespace PrileNix.Inventory.Contracts;

/// <summary>Status dokumentu magazynowego.</summary>
public enum StockMovementStatus
{
    /// <summary>Document has not been confirmed.</summary>
    Draft,

    /// <summary>Document has been posted.</summary>
    Posted
}
