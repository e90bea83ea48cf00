namespace PrileNix.Contracts.Lists;

/// <summary>One toolbar action known to a register — the menu the user picks layout entries from.</summary>
public sealed record ListActionSlot(string Key, ListActionPlacement Placement);
