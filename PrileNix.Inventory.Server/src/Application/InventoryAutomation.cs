namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// The keys Inventory sends into automation: the name a rule selects on and the kind of records in its subject references.
/// </summary>
public static class InventoryAutomation
{
    /// <summary>
    /// The event name automation rules select on when an internal posting is made.
    /// </summary>
    public const string InternalPosted = "inventory.internal.posted";

    /// <summary>
    /// The record kind used in the subject references of movements.
    /// </summary>
    public const string MovementKind = "inventory.movement";
}
