using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

// A button a screen offers on its list, run against a row.
public sealed class ListAction<TRow>
{
    /// <summary>
    /// The arrangement's button keys are matched against this; with a duplicate key, the first
    /// action wins.
    /// </summary>
    public required string Key { get; init; }
    public required string LabelKey { get; init; }
    public string? Icon { get; init; }
    // The button's colour.
    public ActionColor Color { get; init; }
    // Where the button is placed.
    public ListActionPlacement Placement { get; init; }
    // The permission the button is shown under; none means it is always shown.
    public string? Permission { get; init; }
    // Hides the button when it has nothing to do for this row.
    public Func<TRow, bool>? When { get; init; }
    // For DocumentPrint: which document the button speaks for.
    public string? DocumentType { get; init; }
    // For Destructive: the sentence asked for before it runs.
    public string? ConfirmKey { get; init; }
    // Where in the toolbar the button sits.
    public int Order { get; init; }
    // The menu the button sits in.
    public string Group { get; init; }
    // Runs against the row it is clicked on.
    public required Func<TRow, Task> Run { get; init; }
    public object? Receiver { get; init; }

    /// <summary>
    /// With no When, the action applies to every row.
    /// </summary>
    public bool AppliesTo(TRow row) => When?.Invoke(row) ?? true;
}

// What an action registered by a module is handed when it runs.
public sealed record ListActionContext(ListRow Row, IServiceProvider Services, Func<Task> RefreshAsync);

// An action a module registers for a list, named by the list's key.
public sealed class ListActionDefinition
{
    /// <summary>
    /// Also forms the default menu name when Group is not set.
    /// </summary>
    public required string ListKey { get; init; }
    public required string Key { get; init; }
    public required string LabelKey { get; init; }
    public string? Icon { get; init; }
    public ActionColor Color { get; init; }
    public ListActionPlacement Placement { get; init; }
    public string? Permission { get; init; }
    public Func<ListRow, bool>? When { get; init; }
    public string? DocumentType { get; init; }
    public string? ConfirmKey { get; init; }
    // The menu the button sits in; by default the list's own plugin menu.
    public string? Group { get; init; }
    public required Func<ListActionContext, Task> Run { get; init; }

    /// <summary>
    /// Run is wrapped so the module's code receives the row together with the services and the
    /// list's refresh. A list key "customers" with no Group gives the menu "customers.plugins".
    /// </summary>
    internal ListAction<ListRow> ToAction(IServiceProvider services, Func<Task> refresh) => new()
    {
        Key = Key,
        LabelKey = LabelKey,
        Icon = Icon,
        Color = Color,
        Placement = Placement,
        Permission = Permission,
        When = When,
        DocumentType = DocumentType,
        ConfirmKey = ConfirmKey,
        Order = Order,
        Group = Group ?? ListKey + ".plugins",
        Run = row => Run(new ListActionContext(row, services, refresh))
    };

    /// <summary>
    /// Actions are shown in ascending Order, so 500 puts a module's action after any action with a
    /// lower Order.
    /// </summary>
    public int Order { get; init; } = 500;
}
