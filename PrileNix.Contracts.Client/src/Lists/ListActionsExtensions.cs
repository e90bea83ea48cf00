using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

// Registration of list actions and the helpers a screen shows its actions through.
public static class ListActionsExtensions
{
    /// <summary>
    /// Each call adds a further singleton, so every definition registered stays resolvable as an
    /// IEnumerable.
    /// </summary>
    public static IServiceCollection AddListAction(this IServiceCollection services, ListActionDefinition action) =>
        services.AddSingleton(action);

    // The declared actions, each behind the permission it is declared with, in the order the toolbar shows them.
    public static async Task<IReadOnlyList<ListAction<TRow>>> AllowedAsync<TRow>(this IEnumerable<ListAction<TRow>> actions,
        Func<string, Task<bool>> hasPermission)
    {
        var allowed = new List<ListAction<TRow>>();
        // OrderBy is stable, so actions with equal Order keep their declared order. Permissions
        // are checked one at a time.
        foreach (var action in actions.OrderBy(a => a.Order))
            if (action.Permission is null || await hasPermission(action.Permission))
                allowed.Add(action);
        return allowed;
    }

    // The width of the buttons' column: the widths of the buttons shown, the menu and the scroll bar near enough,
    // clamped either side.
    public static string ColumnWidth<TRow>(this ListActionsArrangement arrangement, IReadOnlyList<ListAction<TRow>> actions,
        Func<string, string> label)
    {
        // A button key with no matching action yields null, which OfType then drops.
        var toolbar = arrangement.Buttons.Select(k => actions.FirstOrDefault(a => a.Key == k));
        // An icon-only button counts 36. Otherwise a button counts 34, plus 20 for an icon, plus 7
        // per label character: "Edit" with an icon is 34 + 20 + 28 = 82.
        int width = toolbar.OfType<ListAction<TRow>>().Sum(b => arrangement.ButtonStyle is ListButtonStyle.Icon && b.Icon is not null ? 36 : 34 + (b.Icon is null ? 0 : 20) + 7 * label(b.LabelKey).Length)
            + (arrangement.Menu.Count > 0 ? 40 : 0) + 24; // the toolbar's own padding and the scroll bar, near enough
        // Invariant culture keeps the number free of locale formatting.
        return Math.Clamp(width, 64, 640).ToString(CultureInfo.InvariantCulture);
    }

    // The actions resolved into where they are shown.
    public static ListActionsArrangement Arrange<TRow>(this IReadOnlyList<ListAction<TRow>> actions,
        ListActionsLayout? layout = null) => ListActionsArrangement.Resolve(actions.Select(a => new ListActionSlot(a.Key, a.Placement)).ToList(), layout);
}
