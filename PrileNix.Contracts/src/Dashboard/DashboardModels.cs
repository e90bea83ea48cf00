namespace PrileNix.Contracts.Dashboard;

/// <summary>
/// What a widget's action button does — opens a built-in page with this widget's context (a flight's
/// customer prefills the flight editor), or goes back to the list with the change filled in.
/// </summary>
public sealed record DashboardShortcutDto(string Url, string Icon, string? Action = null);

/// <summary>
/// Url adds its own "?", so the page passed in must have no query string yet; only the action key
/// is escaped.
/// </summary>
public static class DashboardShortcuts
{
    /// <summary>Query parameter a built-in page reads to run one of its own actions on load.</summary>
    public const string ActionParameter = "do";

    public const string ColorParameter = "color";
    public const string DefaultColor = "blue";

    /// <summary>
    /// The widget's iframe reports back with this query parameter — what to do once the modal saves.
    /// Saving doesn't close it: the user gets a confirmation still showing their entry, and carries
    /// on from there or leaves on their own. Only applies to actions with their own dialog.
    /// </summary>
    public const string AfterParameter = "after";

    // Leave the modal open, showing the entry just made — where they were and how to come back to
    // the list are both their call, with controls in the dialog to follow either one.
    public const string DefaultAfter = "stay";

    /// <summary>
    /// One link for one action of one page: both the payload widgets build their shortcut with and
    /// the page reads <see cref="ActionParameter"/> back with.
    /// </summary>
    public static string Url(string page, string actionKey)
        => $"{page}?{ActionParameter}={Uri.EscapeDataString(actionKey)}";

    /// <summary>
    /// The values AfterParameter can carry, with DefaultAfter listed first.
    /// </summary>
    public static readonly IReadOnlyList<string> AfterOptions = [DefaultAfter, "open", "next"];

    /// <summary>
    /// DefaultColor is the first entry here, so a fallback to it always names a listed color.
    /// </summary>
    public static readonly IReadOnlyList<string> Colors = ["blue", "green", "orange", "red", "neutral"];
}

public sealed class DashboardItem
{
    public string Id { get; set; } = "";
    public string Widget { get; set; } = "";
    public int Column { get; set; }
    public int Row { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>
    /// Stays empty rather than null when the JSON has no "Parameters" property, so lookups need no
    /// null check.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new();

    /// <summary>Shown above the tile instead of the widget's own label — what its content means here.</summary>
    public string? Title { get; set; }
}

public sealed class DashboardLayout
{
    /// <summary>
    /// When System.Text.Json reads a layout with no "Version" property, the value stays 1.
    /// </summary>
    public int Version { get; set; } = 1;

    public int RefreshMinutes { get; set; }

    public List<DashboardItem> Items { get; set; } = new();
}

public sealed record DashboardDto(
    Guid Id, string Name, bool ForEveryone, IReadOnlyList<Guid> GroupIds, int Order, DashboardLayout Layout);

/// <summary>
/// What a signed-in user can choose from: null Id is their own copy of the default dashboard.
/// A user has their own copy of every dashboard the admin has broadcast, so editing never leaks
/// to anyone else; the admin-only ones are shared, same as the admin's copies.
/// </summary>
public sealed record UserDashboardItem(Guid? Id, string Name, DashboardLayout Layout);

public sealed record UserDashboardsDto(IReadOnlyList<UserDashboardItem> Dashboards, IReadOnlyList<DashboardWidgetDto> Widgets);
public sealed record DashboardGroupDto(Guid Id, string Name, int Priority);

public sealed record DashboardAdminDto(
    IReadOnlyList<DashboardWidgetDto> Widgets, DashboardLayout Factory, IReadOnlyList<DashboardDto> Dashboards, IReadOnlyList<DashboardGroupDto> Groups);

public sealed class SaveDashboardRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A request that leaves this out goes to everyone, not to an empty set of groups.
    /// </summary>
    public bool ForEveryone { get; set; } = true;
    public List<Guid> GroupIds { get; set; } = new();
    public int Order { get; set; }
    public DashboardLayout Layout { get; set; } = new();
}

public sealed record DashboardExport(int Version, DashboardLayout Layout);
