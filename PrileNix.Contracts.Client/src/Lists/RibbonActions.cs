using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>The groups a ribbon action can be placed under.</summary>
public static class RibbonGroups
{
    public const string New = "new";
    public const string Process = "process";
    public const string Record = "record";
    public const string Filter = "filter";
    public const string Data = "data";
    public const string View = "view";

    // Known groups rank in the order below, other groups after them by name, and the view group last.
    public static (int Rank, string Tie) Rank(string? group) =>
        group == View ? (100, "")
        : Array.IndexOf(Ordered, group ?? Process) is var i and >= 0 ? (i, "")
        : (Ordered.Length, group ?? "");

    /// <summary>
    /// Position in this array is the rank: New 0 through Data 4. A null group ranks as Process (1),
    /// an unknown group as (5, its name), and View as 100.
    /// </summary>
    private static readonly string[] Ordered = [New, Process, Record, Filter, Data];
}

/// <summary>One button on the list's ribbon. A consumer offers it for exactly one listing by checking
/// <see cref="ListToolContext.ListKey"/>; a row action becomes one for whatever is selected through
/// <see cref="RibbonActionsExtensions.ForSelected{TRow}"/>.</summary>
public sealed class RibbonAction
{
    public required string Key { get; init; }
    public required string LabelKey { get; init; }
    public string? Icon { get; init; }
    public ActionColor Color { get; init; }
    /// <summary>The ribbon group the button sits in.</summary>
    public string Group { get; init; } = RibbonGroups.Process;
    public int Order { get; init; }
    /// <summary>Hidden from a user who is missing it.</summary>
    public string? Permission { get; init; }
    /// <summary>The document type a &quot;New&quot; button creates.</summary>
    public string? DocumentType { get; init; }
    /// <summary>Disables the button when it returns false.</summary>
    public Func<bool>? Enabled { get; init; }
    public string? DisabledHintKey { get; init; }
    public string? ConfirmKey { get; init; }
    public bool InMenu { get; init; }

    /// <summary>
    /// An action without an Enabled delegate is always enabled.
    /// </summary>
    public bool IsEnabled => Enabled?.Invoke() ?? true;
    public required Func<Task> Run { get; init; }
    /// <summary>The object the <see cref="Run"/> delegate belongs to.</summary>
    public object? Receiver { get; init; }

    /// <summary>
    /// Both overloads build a primary "New"-group button with a plus icon. Receiver is the
    /// delegate's target, which is null for a static method.
    /// </summary>
    public static RibbonAction Create(string key, string labelKey, Func<Task> run, string? permission = null, string? documentType = null) => new()
    {
        Key = key, LabelKey = labelKey, Icon = "e-icons e-plus", Color = ActionColor.Primary,
        Group = RibbonGroups.New, Permission = permission, DocumentType = documentType, Run = run, Receiver = run.Target
    };

    public static RibbonAction Create(string key, string labelKey, Action run, string? permission = null, string? documentType = null) => new()
    {
        Key = key, LabelKey = labelKey, Icon = "e-icons e-plus", Color = ActionColor.Primary,
        Group = RibbonGroups.New, Permission = permission, DocumentType = documentType,
        Run = () => { run(); return Task.CompletedTask; }, Receiver = run.Target
    };
}

public static class RibbonActionsExtensions
{
    /// <summary>Narrows the consumer's registrations to the ones this user may see, dropping the rest.</summary>
    public static async Task<IReadOnlyList<RibbonAction>> AllowedAsync(this IEnumerable<RibbonAction> actions,
        Func<string, Task<bool>> hasPermission)
    {
        var allowed = new List<RibbonAction>();
        foreach (var action in actions)
        {
            // Permissions are checked one at a time, in input order, and the output keeps that
            // order. Actions without a permission are kept without a call.
            if (action.Permission is null || await hasPermission(action.Permission))
            {
                allowed.Add(action);
            }
        }
        return allowed;
    }

    /// <summary>The same action as a ribbon button, run against whatever row is selected.</summary>
    public static RibbonAction ForSelected<TRow>(this ListAction<TRow> action, Func<TRow?> selected,
        int? order = null, bool inMenu = false) where TRow : class => new()
    {
        // The "row:" prefix keeps the ribbon key distinct from the row action's own key. The
        // button is enabled only with a selection the action applies to.
        Key = "row:" + action.Key, LabelKey = action.LabelKey, Icon = action.Icon, Color = action.Color,
        Group = RibbonGroups.Record, Order = order ?? action.Order, ConfirmKey = action.ConfirmKey, InMenu = inMenu,
        Enabled = () => selected() is { } row && action.AppliesTo(row),
        DisabledHintKey = "Lists.Ribbon.SelectRow",
        Run = async () =>
        {
            // The selection is read again at click time. With nothing selected, Run does nothing.
            if (selected() is { } row)
            {
                await action.Run(row);
            }
        },
        Receiver = action.Receiver ?? action.Run.Target
    };
}
