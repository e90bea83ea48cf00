/*
 * Builds ListAction instances for common row buttons with fixed label keys, icons and defaults,
 * each copying its delegate's target into Receiver.
 */
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>Small factories for the row actions several frames would otherwise each spell out — every
/// consumer supplies its own run and messaging, so this is the button, not the behavior.</summary>
public static class SimpleListActions
{
    /// <summary>
    /// Wraps the synchronous open in an already completed Task and places the button inline,
    /// leaving Color and Order unset.
    /// </summary>
    public static ListAction<T> Edit<T>(string key, Action<T> open, string? permission = null,
        Func<T, bool>? when = null) => new()
    {
        Key = key, LabelKey = "Common.Edit", Icon = "e-icons e-edit", Placement = ListActionPlacement.Inline,
        Permission = permission, When = when, Run = row => { open(row); return Task.CompletedTask; }, Receiver = open.Target
    };

    /// <summary>
    /// Uses the danger color and order 900, where Action defaults to 100 and Edit sets none, and
    /// takes the delegate as Run unchanged.
    /// </summary>
    public static ListAction<T> Delete<T>(string key, Func<T, Task> delete, string? confirmKey = null,
        string? permission = null) => new()
    {
        Key = key, LabelKey = "Common.Delete", Icon = "e-icons e-trash", Color = ActionColor.Danger,
        Placement = ListActionPlacement.Inline, ConfirmKey = confirmKey, Permission = permission,
        Order = 900, Run = delete, Receiver = delete.Target
    };

    /// <summary>
    /// The general form: every property it sets comes from a parameter, defaulting to inline
    /// placement, the default color and order 100.
    /// </summary>
    public static ListAction<T> Action<T>(string key, string labelKey, string icon, Func<T, Task> run,
        ListActionPlacement placement = ListActionPlacement.Inline, Func<T, bool>? when = null,
        ActionColor color = ActionColor.Default, string? confirmKey = null, string? permission = null,
        int order = 100) => new()
    {
        Key = key, LabelKey = labelKey, Icon = icon, Placement = placement, When = when, Color = color,
        ConfirmKey = confirmKey, Permission = permission, Order = order, Run = run, Receiver = run.Target
    };
}
