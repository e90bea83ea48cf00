/*
 * Shows a filtered copy of Items in a grid under a ribbon, and keeps the search, the selection and
 * the ribbon entries in step with the parameters. OnParametersSetAsync filters again only when the
 * Items reference changes, then rebuilds the permitted row actions and the ribbon on every
 * parameter set. Each change in the search box goes through SetSearch into the same Filter. The
 * grid binds to _visible, so paging and sorting see only matching rows. Grid selection events keep
 * _selected, which the ribbon copies of the row actions read when run.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// The catalog list page: a <see cref="ListRibbon"/> above a Syncfusion grid —
/// sortable and resizable, paged once the rows outnumber the page size, with
/// optional excel export, column chooser, row drag-and-drop and a trailing
/// <see cref="ListAction{T}"/> column (dispatched on the row). The
/// <paramref name="Columns"/> fragment holds the grid columns, the data items
/// being its rows.
///
/// <para>
/// <paramref name="SearchText"/> names the row's visible text supplying the
/// ribbon's search box — every space separated word must occur in it, case
/// ignored. Unset there is no box.
/// </para>
///
/// <para>
/// <paramref name="Inactive"/> shades an item's row; <paramref name="Tools"/>
/// adds content to the ribbon's tools, after the search box. A row drag is
/// cancelled — the list never mutates its data, the caller reloading on
/// <paramref name="RowMoved"/>.
/// </para>
///
/// <para>
/// <paramref name="OnRefresh"/> yields a Refresh ribbon item;
/// <paramref name="SelectedChanged"/> reports the current row.
/// </para>
/// </summary>
public class SimpleList<TItem> : ComponentBase where TItem : class
{
    /// <summary>
    /// When no authentication state cascades in, the user is null and the permission callback
    /// answers false for every permission.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationState { get; set; }

    [Inject] private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// Rebuilt from scratch on each parameter set and handed to ListRibbon as its Actions.
    /// </summary>
    private IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();
    /// <summary>
    /// Holds only the actions that AllowedAsync let through for the current user; both the trailing
    /// grid column and the ribbon entries are built from it.
    /// </summary>
    private IReadOnlyList<ListAction<TItem>> _actions = Array.Empty<ListAction<TItem>>();

    /// <summary>
    /// Set by the reference capture when the grid renders; before that it is null, and export and
    /// the column chooser do nothing.
    /// </summary>
    private SfGrid<TItem>? _grid;
    /// <summary>
    /// The filtered rows the grid binds to; each Filter call swaps in a new list rather than
    /// editing this one.
    /// </summary>
    private List<TItem> _visible = new();
    /// <summary>
    /// Compared by reference, so a caller who changes the same collection in place gets no new
    /// filtering until a different instance is passed.
    /// </summary>
    private IEnumerable<TItem>? _appliedItems;
    /// <summary>
    /// Never null, because SetSearch turns a null value into an empty string.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Cleared on deselection and also by Filter once the row no longer shows.
    /// </summary>
    private TItem? _selected;

    [Parameter, EditorRequired] public IEnumerable<TItem> Items { get; set; } = Array.Empty<TItem>();

    [Parameter, EditorRequired] public RenderFragment Columns { get; set; } = null!;

    /// <summary>Extra ribbon items, named by key.</summary>
    [Parameter] public IReadOnlyList<RibbonAction>? RibbonActions { get; set; }

    /// <summary>
    /// Unfiltered by permission; each permitted action becomes both a column button and a ribbon
    /// item run on the selected row.
    /// </summary>
    [Parameter] public IReadOnlyList<ListAction<TItem>>? Actions { get; set; }

    /// <summary>
    /// Paging switches on only when the filtered count exceeds this. With the default of 25, 25
    /// matching rows show unpaged and 26 show in pages.
    /// </summary>
    [Parameter] public int PageSize { get; set; } = 25;

    [Parameter] public bool AllowSorting { get; set; } = true;

    [Parameter] public Func<TItem, bool>? Inactive { get; set; }

    [Parameter] public RenderFragment? Tools { get; set; }

    /// <summary>Switches the grid on detail rows, filled with the row itself.</summary>
    [Parameter] public RenderFragment<TItem>? DetailTemplate { get; set; }

    /// <summary>
    /// Drag and drop is enabled only when a handler is bound; the index passed is the grid's drop
    /// index.
    /// </summary>
    [Parameter] public EventCallback<(TItem Item, int ArrayIndex)> RowMoved { get; set; }

    [Parameter] public bool ColumnChooser { get; set; }

    /// <summary>What the row's visible text is — what the search matches.</summary>
    [Parameter] public Func<TItem, string>? SearchText { get; set; }

    /// <summary>
    /// Receives the row on selection and null on deselection, but is not invoked when Filter drops
    /// a hidden selection.
    /// </summary>
    [Parameter] public EventCallback<TItem> SelectedChanged { get; set; }

    [Parameter] public Func<Task>? OnRefresh { get; set; }

    /// <summary>Activates the Excel export ribbon item, naming the file.</summary>
    [Parameter] public string? ExportFileName { get; set; }

    private IReadOnlyList<TItem> Visible => _visible;

    /// <summary>
    /// Null when there is neither a search nor Tools, so the ribbon gets no tools content;
    /// otherwise the search box comes first and the caller's Tools follow.
    /// </summary>
    private RenderFragment? ToolsFragment => SearchText is null && Tools is null
        ? null
        : tools =>
        {
            if (SearchText is not null)
            {
                // ValueChanged and Input both route to SetSearch, so filtering follows each
                // keystroke as well as the committed value.
                tools.OpenComponent<SfTextBox>(41);
                tools.AddComponentParameter(42, "CssClass", "app-simple-list-search");
                tools.AddComponentParameter(43, "Placeholder", (string)L["Lists.Search"]);
                tools.AddComponentParameter(44, "ShowClearButton", true);
                tools.AddComponentParameter(45, "Width", "220px");
                tools.AddComponentParameter(46, "Value", _search);
                tools.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, SetSearch));
                tools.AddComponentParameter(48, "Input", EventCallback.Factory.Create<InputEventArgs>(this, e => SetSearch(e.Value)));
                tools.CloseComponent();
            }

            tools.AddContent(49, Tools);
        };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ListRibbon>(0);
        __builder.AddComponentParameter(1, "Actions", _ribbon);
        __builder.AddComponentParameter(2, "Tools", ToolsFragment);
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SfGrid<TItem>>(4);
            content.AddComponentParameter(5, "DataSource", Visible);
            content.AddComponentParameter(6, "AllowSorting", AllowSorting);
            content.AddComponentParameter(7, "AllowResizing", true);
            content.AddComponentParameter(8, "AllowRowDragAndDrop", RowMoved.HasDelegate);
            // Re-evaluated on every render, so narrowing the search below the page size turns
            // paging off.
            content.AddComponentParameter(9, "AllowPaging", Visible.Count > PageSize);
            content.AddComponentParameter(10, "AllowExcelExport", ExportFileName is not null);
            content.AddComponentParameter(11, "ShowColumnChooser", ColumnChooser);
            content.AddComponentParameter(12, "CssClass", "app-simple-list");
            content.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<GridPageSettings>(14);
                grid.AddComponentParameter(15, "PageSize", PageSize);
                grid.CloseComponent();

                grid.OpenComponent<GridEvents<TItem>>(17);
                grid.AddComponentParameter(18, "RowDataBound",
                    EventCallback.Factory.Create<RowDataBoundEventArgs<TItem>>(this, OnRowDataBound));
                grid.AddComponentParameter(19, "RowSelected",
                    EventCallback.Factory.Create<RowSelectEventArgs<TItem>>(this, OnRowSelected));
                grid.AddComponentParameter(20, "RowDeselected",
                    EventCallback.Factory.Create<RowDeselectEventArgs<TItem>>(this, OnRowDeselected));
                grid.AddComponentParameter(21, "RowDropping",
                    EventCallback.Factory.Create<RowDroppingEventArgs<TItem>>(this, OnRowDropping));
                grid.CloseComponent();

                grid.OpenComponent<GridSelectionSettings>(23);
                grid.AddComponentParameter(24, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                grid.AddComponentParameter(25, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
                grid.CloseComponent();

                // Detail rows exist only when a template is given; the grid's untyped context is
                // cast back to TItem for it.
                if (DetailTemplate is { } detailTemplate)
                {
                    grid.OpenComponent<GridTemplates>(26);
                    grid.AddAttribute(27, "DetailTemplate", (RenderFragment<object>)(context =>
                        detail => detail.AddContent(28, detailTemplate((TItem)context))));
                    grid.CloseComponent();
                }

                grid.OpenComponent<GridColumns>(29);
                grid.AddAttribute(30, "ChildContent", (RenderFragment)(columns =>
                {
                    columns.AddContent(31, Columns);
                    // The actions column is added only when at least one action is permitted; its
                    // width comes from the arranged actions measured with their localized labels.
                    if (_actions.Count > 0)
                    {
                        columns.OpenComponent<GridColumn>(32);
                        columns.AddComponentParameter(33, "HeaderText", (string)L["Common.Actions"]);
                        columns.AddComponentParameter(34, "Width", _actions.Arrange().ColumnWidth(_actions, k => L[k]));
                        columns.AddComponentParameter(35, "AllowSorting", false);
                        // Each cell renders RowActionsCell for its own row with the same permitted
                        // action list.
                        columns.AddAttribute(36, "Template", (RenderFragment<object>)(context => cell =>
                        {
                            cell.OpenComponent<RowActionsCell<TItem>>(37);
                            cell.AddComponentParameter(38, "Row", (TItem)context);
                            cell.AddComponentParameter(39, "Actions", _actions);
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();
                    }
                }));
                grid.CloseComponent();
            }));
            content.AddComponentReferenceCapture(40, value => _grid = (SfGrid<TItem>)value);
            content.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Filtering runs before the actions are rebuilt, so a new Items set is filtered even if
        // the permission await below takes time.
        if (!ReferenceEquals(_appliedItems, Items))
        {
            _appliedItems = Items;
            Filter();
        }

        ClaimsPrincipal? user = AuthenticationState is null ? null : (await AuthenticationState).User;

        // An action passes when the user holds a claim of type permission whose value equals the
        // action's permission.
        _actions = Actions is null
            ? Array.Empty<ListAction<TItem>>()
            : await Actions.AllowedAsync(permission => Task.FromResult(user?.HasClaim("permission", permission) ?? false));

        // Copied into a new list so that appending the built-in items never modifies the caller's
        // RibbonActions.
        var ribbon = new List<RibbonAction>(RibbonActions ?? Array.Empty<RibbonAction>());

        // The actions join the ribbon as well, run on the current row.
        IReadOnlyList<string> markup = _actions.Arrange().Buttons;
        ribbon.AddRange(_actions.Select(a => a.ForSelected(() => _selected,
            null, !markup.Contains(a.Key))));

        // Export sits in the data group; column chooser (Order 10) and refresh (Order 20) share
        // the view group, in that order.
        if (ExportFileName is not null)
        {
            ribbon.Add(new RibbonAction
            {
                Key = "list.excel", LabelKey = "Lists.ExportExcel", Icon = "e-icons e-download",
                Group = "data", Order = 10, Run = ExportAsync
            });
        }

        if (ColumnChooser)
        {
            ribbon.Add(new RibbonAction
            {
                Key = "list.columns", LabelKey = "Lists.Columns", Icon = "e-icons e-settings",
                Group = "view", Order = 10, Run = ChooseColumnsAsync
            });
        }

        if (OnRefresh is not null)
        {
            ribbon.Add(new RibbonAction
            {
                Key = "list.refresh", LabelKey = "Common.Refresh", Icon = "e-icons e-refresh",
                Group = "view", Order = 20, Run = OnRefresh
            });
        }

        // The ribbon reference is replaced whole, never appended to after assignment.
        _ribbon = ribbon;
    }

    /// <summary>Exports the grid to an Excel file.</summary>
    private async Task ExportAsync()
    {
        if (_grid is not null)
        {
            await _grid.ExportToExcelAsync(new ExcelExportProperties { FileName = ExportFileName });
        }
    }

    private async Task ChooseColumnsAsync()
    {
        if (_grid is not null)
        {
            await _grid.OpenColumnChooserAsync();
        }
    }

    /// <summary>
    /// A cleared box sends null, which becomes an empty search and shows every item again.
    /// </summary>
    private void SetSearch(string? value)
    {
        _search = value ?? "";
        Filter();
    }

    private void Filter()
    {
        // For example, " foo  Bar " splits into foo and Bar. A row whose text is "Foobar item"
        // contains both, ignoring case, so it matches. A search with no words keeps all items.
        string[] words = _search.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // During a search, a row whose SearchText returns null never matches.
        _visible = SearchText is null || words.Length == 0
            ? Items.ToList()
            : Items.Where(i => SearchText(i) is { } text
                && words.All(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();

        // Membership uses TItem's default equality, so a selected item still counts as shown if an
        // equal one stays in the list.
        if (_selected is not null && !_visible.Contains(_selected))
        {
            _selected = null;
        }
    }

    private void OnRowDataBound(RowDataBoundEventArgs<TItem> args)
    {
        // Only when Inactive is set and says true does the row get the app-inactive class.
        if (Inactive is { } inactive && args.Data is { } item && inactive(item))
        {
            args.Row?.AddClass("app-inactive");
        }
    }

    private async Task OnRowDropping(RowDroppingEventArgs<TItem> args)
    {
        // Cancelled first, so the grid never reorders its rows even when no move is reported.
        args.Cancel = true; // the caller's data moves — on RowMoved, and reloaded

        // Only the first dragged row is reported, and only when it is non-null and the drop index
        // is non-negative.
        if (args.Data is [{ } item, ..] && args.DropIndex >= 0)
        {
            await RowMoved.InvokeAsync((item, args.DropIndex));
        }
    }

    private Task OnRowSelected(RowSelectEventArgs<TItem> args)
    {
        _selected = args.Data;
        return SelectedChanged.InvokeAsync(_selected);
    }

    private Task OnRowDeselected(RowDeselectEventArgs<TItem> args)
    {
        _selected = null;
        return SelectedChanged.InvokeAsync(null);
    }
}
