namespace PrileNix.Contracts.Lists;

/// <summary>One sort step of a list.</summary>
/// <param name="Path">The column the list sorts by.</param>
/// <param name="Descending">Sort from high to low.</param>
public sealed record ListSort(string Path, bool Descending = false);

/// <summary>
/// The layout of one list: a default that the user or the company can save over.
/// </summary>
/// <param name="ListKey">Stable list id, e.g. <c>invoices</c>, <c>company.users</c>, <c>customers.selection</c>.</param>
/// <param name="Columns">The shown columns, in order.</param>
/// <param name="Sort">Default sort.</param>
/// <param name="PageSize">Default page size.</param>
/// <param name="Version">Version of the stored shape.</param>
/// <param name="Actions">The row actions and the ribbon: which buttons, which under the ⸪⸪ menu, and whether the row column shows.</param>
/// <param name="Group">Grouped column names.</param>
/// <param name="Rules">Rules applied to the list.</param>
public sealed record ListLayout(
    string ListKey,
    IReadOnlyList<ListLayoutColumn> Columns,
    IReadOnlyList<ListSort> Sort,
    int PageSize = 20,
    int Version = 1,
    ListActionsLayout? Actions = null,
    IReadOnlyList<string>? Group = null,
    IReadOnlyList<ListRule>? Rules = null)
{
    /// <summary>Column names shown in the panel.</summary>
    public IReadOnlyList<string>? Panel { get; init; }
}

/// <summary>
/// Which actions are on: <see cref="Buttons"/> stand on the ribbon;
/// <see cref="Menu"/> hides behind the <b>⸪⸪</b> menu. <see cref="Known"/> is what the list offers at
/// all. <see cref="RowColumn"/> shows or hides the row buttons.
/// </summary>
public sealed record ListActionsLayout(
    IReadOnlyList<string> Buttons,
    IReadOnlyList<string> Menu,
    IReadOnlyList<string> Known,
    ListButtonStyle ButtonStyle = ListButtonStyle.IconAndLabel,
    bool RowColumn = true);

/// <summary>Save a ribbon position — <see langword="null"/> clears it.</summary>
public sealed record SaveRibbonPositionRequest(RibbonPosition? Position);

/// <summary>
/// What the picker needs for one list: the layout in effect, the three-tier choices, and the columns it may show.
/// </summary>
/// <param name="Effective">What the list shows now: the user's, else the company's, else the factory default.</param>
/// <param name="Source">Which tier <see cref="Effective"/> came from.</param>
/// <param name="Factory">The factory default.</param>
/// <param name="Company">The company's choice for this list, if it set one.</param>
/// <param name="User">The reader's own choice, if any.</param>
/// <param name="CanCustomize">Whether the reader may customise the list.</param>
/// <param name="CanSetCompany">Whether the reader may choose for the company.</param>
public sealed record ListLayoutsResponse(
    ListLayout Effective,
    ListLayoutSource Source,
    ListLayout Factory,
    ListLayout? Company,
    ListLayout? User,
    bool CanCustomize,
    bool CanSetCompany)
{
    /// <summary>Whether the reader may format the list.</summary>
    public bool CanFormat { get; init; }

    /// <summary>Whether the reader may format the list for the company.</summary>
    public bool CanFormatCompany { get; init; }

    /// <summary>Which export formats this list allows, in order; empty means none.</summary>
    public IReadOnlyList<ListExportFormat> ExportFormats { get; init; } = [];
}
