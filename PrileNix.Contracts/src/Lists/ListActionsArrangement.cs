namespace PrileNix.Contracts.Lists;

/// <summary>
/// A concrete toolbar arrangement: which actions show as buttons, which live in the overflow menu.
/// Resolved from optional layout over the register's actions in code — the layout holds references
/// only, so definition changes reach every client without migrations.
/// </summary>
public sealed record ListActionsArrangement(
    IReadOnlyList<string> Buttons,
    IReadOnlyList<string> Menu,
    ListButtonStyle ButtonStyle)
{
    /// <summary>
    /// Apply `layout` over `actions`. Layout entries that aren't among the actions are dropped;
    /// actions the layout doesn't know — or everything when there is no layout — take their
    /// placement default.
    /// </summary>
    public static ListActionsArrangement Resolve(IReadOnlyList<ListActionSlot> actions, ListActionsLayout? layout)
    {
        var available = actions.Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        // Known lists every action the layout has placed. A known action that is in neither
        // Buttons nor Menu stays hidden.
        var known = layout?.Known.ToHashSet(StringComparer.Ordinal) ?? [];
        var unset = actions.Where(a => !known.Contains(a.Key)).ToList();

        // Layout order is kept and duplicates are removed. Default-placed actions are appended
        // after it, and a Both action lands in both lists.
        var buttons = (layout?.Buttons ?? [])
            .Where(available.Contains).Distinct(StringComparer.Ordinal)
            .Concat(unset.Where(a => a.Placement is ListActionPlacement.Inline or ListActionPlacement.Both).Select(a => a.Key))
            .ToList();
        var menu = (layout?.Menu ?? [])
            .Where(available.Contains).Distinct(StringComparer.Ordinal)
            .Concat(unset.Where(a => a.Placement is ListActionPlacement.Menu or ListActionPlacement.Both).Select(a => a.Key))
            .ToList();

        // Without a layout, buttons show icon and label.
        return new ListActionsArrangement(buttons, menu, layout?.ButtonStyle ?? ListButtonStyle.IconAndLabel);
    }

    /// <summary>A layout naming exactly this arrangement (over the `available` keys for reference).</summary>
    public ListActionsLayout ToLayout(IEnumerable<string> available) => new(Buttons.ToList(), Menu.ToList(),
        available.Distinct(StringComparer.Ordinal).ToList(), ButtonStyle, true);
}
