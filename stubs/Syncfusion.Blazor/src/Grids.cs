// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Grids): a plain HTML table over the grid's
// DataSource or its data manager's adaptor, with its columns and templates, paging, sorting (header
// click), a filter bar, grouping (toggle or drop area), single-row selection, detail rows, a column
// chooser, row drag-and-drop and an .xlsx export.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Data;

namespace Syncfusion.Blazor.Grids;

/// <summary>
/// A Blazor grid that renders as a plain HTML table. Column, settings and event tags find the grid
/// through a cascading IGridOwner and add themselves to its part list. On the first render the grid
/// reads its starting page, sorts, filters and groups from those parts, then loads. Each load reads
/// rows through an attached data manager's reader or filters, sorts, pages and groups the
/// DataSource itself, and bumps a version counter. The next render raises the row and cell events
/// for that version before drawing rows, so classes added by the handlers show on the rows.
/// </summary>
public enum ColumnType { String, Double, DateTime, Boolean }
public enum TextAlign { Left, Right, Center, Justify }
public enum SortDirection { Ascending, Descending }
/// <summary>
/// Only Row selection is offered here, unlike Syncfusion, whose SelectionMode also has Cell and
/// Both.
/// </summary>
public enum SelectionMode { Row }
/// <summary>
/// Only single selection is offered here, unlike Syncfusion, whose SelectionType also has Multiple.
/// </summary>
public enum SelectionType { Single }

/// <summary>Grid actions; PrileNix.Contracts.Client ConfigurableGrid names the type in a using alias only.</summary>
public enum Action { }

/// <summary>A column's filter-bar settings: the operator its filter uses.</summary>
public class FilterSettings
{
    public Operator Operator { get; set; }
}

public class ExcelExportProperties
{
    public string? FileName { get; set; }
}

/// <summary>What a group caption template receives.</summary>
public class CaptionTemplateContext
{
    public string? Field { get; set; }
    public string? Key { get; set; }
    public string? HeaderText { get; set; }
    public int Count { get; set; }
}

/// <summary>A rendered row or cell the events may add CSS classes to.</summary>
public class StandInElement
{
    internal List<string> Classes { get; } = [];
    public void AddClass(params string[] classNames) => Classes.AddRange(classNames);
}

/// <summary>
/// This stub carries only the selected row's data, while Syncfusion's RowSelectEventArgs also gives
/// details such as the row index.
/// </summary>
public class RowSelectEventArgs<T> { public T Data { get; set; } = default!; }
/// <summary>
/// This stub carries no data, unlike Syncfusion's RowDeselectEventArgs, which gives the deselected
/// row's data.
/// </summary>
public class RowDeselectEventArgs<T>;
public class RowDataBoundEventArgs<T>
{
    public T Data { get; set; } = default!;
    public StandInElement? Row { get; set; }
}
public class QueryCellInfoEventArgs<T>
{
    public T Data { get; set; } = default!;
    public GridColumn? Column { get; set; }
    public StandInElement? Cell { get; set; }
}
public class RowDroppingEventArgs<T>
{
    public List<T> Data { get; set; } = [];
    /// <summary>Index of the row dropped on, within the grid's DataSource.</summary>
    public int DropIndex { get; set; }
    public bool Cancel { get; set; }
}

internal interface IGridOwner : IDataManagerHost
{
    void Add(object part);
    void Remove(object part);
    void Refresh();
}

/// <summary>Stand-in base of the grid's settings, events and columns: they register with the grid.</summary>
public abstract class StandInGridPart : SfBase, IDisposable
{
    [CascadingParameter] internal IGridOwner? Grid { get; set; }
    protected override void OnInitialized() => Grid?.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh();
    public void Dispose() => Grid?.Remove(this);
}

/// <summary>Stand-in base of the grid's container tags: they only hold their child content.</summary>
public abstract class StandInGridContainer : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

public class GridColumns : StandInGridContainer;
public class GridSortSettings : StandInGridContainer;
public class GridSortColumns : StandInGridContainer;
public class GridFilterSettings : StandInGridContainer;
public class GridFilterColumns : StandInGridContainer;

public class GridColumn : StandInGridPart
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public string? HeaderText { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? MinWidth { get; set; }
    [Parameter] public string? Format { get; set; }
    [Parameter] public ColumnType Type { get; set; }
    [Parameter] public TextAlign TextAlign { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public bool AllowFiltering { get; set; } = true;
    [Parameter] public bool AllowSorting { get; set; } = true;
    [Parameter] public bool AllowGrouping { get; set; } = true;
    [Parameter] public bool AllowReordering { get; set; } = true;
    [Parameter] public bool AllowResizing { get; set; } = true;
    [Parameter] public bool EnableGroupByFormat { get; set; }
    [Parameter] public FilterSettings? FilterSettings { get; set; }
    [Parameter] public RenderFragment<object>? Template { get; set; }
    [Parameter] public RenderFragment<object>? HeaderTemplate { get; set; }

    internal void Toggle() => Visible = !Visible;
}

public class GridEvents<TValue> : StandInGridPart
{
    [Parameter] public EventCallback<RowSelectEventArgs<TValue>> RowSelected { get; set; }
    [Parameter] public EventCallback<RowDeselectEventArgs<TValue>> RowDeselected { get; set; }
    [Parameter] public EventCallback<RowDataBoundEventArgs<TValue>> RowDataBound { get; set; }
    [Parameter] public EventCallback<QueryCellInfoEventArgs<TValue>> QueryCellInfo { get; set; }
    [Parameter] public EventCallback<RowDroppingEventArgs<TValue>> RowDropping { get; set; }
}

public class GridPageSettings : StandInGridPart
{
    [Parameter] public int PageSize { get; set; } = 12;
    [Parameter] public int CurrentPage { get; set; } = 1;
    /// <summary>true for the default choice of page sizes, or the sizes themselves.</summary>
    [Parameter] public object? PageSizes { get; set; }
}

public class GridSelectionSettings : StandInGridPart
{
    [Parameter] public SelectionMode Mode { get; set; }
    [Parameter] public SelectionType Type { get; set; }
}

public class GridGroupSettings : StandInGridPart
{
    [Parameter] public string[]? Columns { get; set; }
    [Parameter] public bool ShowDropArea { get; set; } = true;
    [Parameter] public bool ShowToggleButton { get; set; }
    [Parameter] public bool ShowGroupedColumn { get; set; } = true;
    /// <summary>Receives a <see cref="CaptionTemplateContext"/>.</summary>
    [Parameter] public RenderFragment<object>? CaptionTemplate { get; set; }
}

public class GridSortColumn : StandInGridPart
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public SortDirection Direction { get; set; }
}

public class GridFilterColumn : StandInGridPart
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public Operator Operator { get; set; }
    [Parameter] public object? Value { get; set; }
    [Parameter] public string? Predicate { get; set; }
    [Parameter] public bool MatchCase { get; set; }
}

public class GridTemplates : StandInGridPart
{
    [Parameter] public RenderFragment<object>? DetailTemplate { get; set; }
}

public class SfGrid<TValue> : SfBase, IGridOwner
{
    [Parameter] public IEnumerable<TValue>? DataSource { get; set; }
    [Parameter] public bool AllowPaging { get; set; }
    [Parameter] public bool AllowSorting { get; set; }
    [Parameter] public bool AllowMultiSorting { get; set; }
    [Parameter] public bool AllowFiltering { get; set; }
    [Parameter] public bool AllowGrouping { get; set; }
    [Parameter] public bool AllowResizing { get; set; }
    [Parameter] public bool AllowReordering { get; set; }
    [Parameter] public bool AllowRowDragAndDrop { get; set; }
    [Parameter] public bool AllowExcelExport { get; set; }
    [Parameter] public bool ShowColumnChooser { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private readonly List<object> _parts = [];
    private SfDataManager? _manager;
    private StandInPart? _part;
    private bool _ready, _chooserOpen;
    private IEnumerable<TValue>? _lastSource;
    private int _page = 1, _pageSize = 12, _total, _version, _boundVersion = -1;
    private readonly List<(string Field, SortDirection Direction)> _sorts = [];
    private readonly Dictionary<string, WhereFilter> _filters = [];
    private readonly List<string> _groups = [];
    private List<object> _view = [];
    private object? _selected, _dragged;
    private string? _draggedColumn;
    private readonly HashSet<object> _expanded = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> _collapsed = [];
    private readonly Dictionary<object, StandInElement> _rowCss = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<object, Dictionary<GridColumn, StandInElement>> _cellCss = new(ReferenceEqualityComparer.Instance);

    private IEnumerable<GridColumn> Columns => _parts.OfType<GridColumn>();
    private T? Part<T>() where T : class => _parts.OfType<T>().LastOrDefault();
    private GridEvents<TValue>? Events => Part<GridEvents<TValue>>();
    private GridGroupSettings? GroupSettings => Part<GridGroupSettings>();

    void IGridOwner.Add(object part) => _parts.Add(part);
    void IGridOwner.Remove(object part) { _parts.Remove(part); _part?.Refresh(); }
    void IGridOwner.Refresh() => _part?.Refresh();
    void IDataManagerHost.Attach(SfDataManager manager) => _manager = manager;

    protected override async Task OnParametersSetAsync()
    {
        if (_ready && _manager is null && !ReferenceEquals(_lastSource, DataSource)) await LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // The settings have registered by now: they give the starting page, sort, filters and groups.
        var page = Part<GridPageSettings>();
        // In this stub the page size, page, sort columns, filter columns and group columns are
        // read from their tags only here, on the first render. Later changes to those parameters
        // trigger a reload that still uses the values read here, whereas Syncfusion applies a
        // changed PageSize to the grid.
        _pageSize = Math.Max(1, page?.PageSize ?? 12);
        _page = Math.Max(1, page?.CurrentPage ?? 1);
        foreach (var sort in _parts.OfType<GridSortColumn>())
            if (sort.Field is not null) _sorts.Add((sort.Field, sort.Direction));
        foreach (var filter in _parts.OfType<GridFilterColumn>())
            if (filter.Field is not null)
                _filters[filter.Field] = new WhereFilter { Field = filter.Field, Operator = filter.Operator.ToString().ToLowerInvariant(), value = filter.Value, IgnoreCase = !filter.MatchCase };
        _groups.AddRange(GroupSettings?.Columns ?? []);
        _ready = true;
        await LoadAsync();
    }

    // ---- what the callers call on the grid ----

    public Task Refresh() => _ready ? LoadAsync() : Task.CompletedTask;

    public Task GoToPageAsync(int pageNo)
    {
        _page = Math.Max(1, pageNo);
        return Refresh();
    }

    public Task ClearGroupingAsync()
    {
        _groups.Clear();
        return Refresh();
    }

    public Task OpenColumnChooserAsync()
    {
        _chooserOpen = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    public Task<List<GridColumn>> GetColumnsAsync() => Task.FromResult(Columns.ToList());

    /// <summary>Saves the grid's rows (all of them for a local DataSource, the shown page otherwise) as an .xlsx file.</summary>
    public async Task ExportToExcelAsync(ExcelExportProperties? properties = null)
    {
        var columns = Columns.Where(c => c.Visible && c.Field is not null).ToList();
        var rows = Leaves(_view);
        if (_manager is null)
        {
            var all = Request();
            (all.Skip, all.Take) = (0, 0);
            rows = Leaves(((DataResult)ReadLocal(all)).Result.Cast<object>());
        }
        var book = Xlsx.Write(columns.Select(c => c.HeaderText ?? c.Field!).ToList(),
            rows.Select(r => columns.Select(c => Reflect.Get(r, c.Field)).Select((v, i) => Reflect.IsNumber(v) ? v : (object)Reflect.Display(v, columns[i].Format)).ToList()));
        await using var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Syncfusion.Blazor/standin.js");
        await module.InvokeVoidAsync("download", properties?.FileName ?? "Export.xlsx", Convert.ToBase64String(book),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    // ---- data ----

    private DataManagerRequest Request()
    {
        var formats = new Dictionary<string, string>();
        foreach (var column in Columns)
            if (column is { EnableGroupByFormat: true, Field: { } field, Format: { } format }) formats[field] = format;
        return new DataManagerRequest
        {
            Skip = AllowPaging ? (_page - 1) * _pageSize : 0,
            Take = AllowPaging ? _pageSize : 0,
            RequiresCounts = true,
            Sorted = _sorts.Select(s => new Sort { Name = s.Field, Direction = s.Direction == SortDirection.Descending ? "descending" : "ascending" }).ToList(),
            Where = _filters.Values.ToList(),
            Group = _groups.ToList(),
            Aggregates = [],
            GroupByFormatter = formats,
        };
    }

    private async Task LoadAsync()
    {
        _lastSource = DataSource;
        var request = Request();
        var result = _manager?.Reader is { } reader ? await reader.ReadAsync(request) : ReadLocal(request);
        var (rows, total) = result is DataResult data ? (data.Result, data.Count) : ((System.Collections.IEnumerable)result, -1);
        _view = rows?.Cast<object>().ToList() ?? [];
        _total = total >= 0 ? total : Leaves(_view).Count();
        // A page past the end (the filter shrank the rows) moves back to the last page.
        if (_view.Count == 0 && _total > 0 && (_total + _pageSize - 1) / _pageSize is var last && last < _page)
        {
            _page = last;
            await LoadAsync();
            return;
        }
        _selected = null;
        _expanded.Clear();
        _version++;
        StateHasChanged();
    }

    private object ReadLocal(DataManagerRequest request)
    {
        var rows = Reflect.Items(DataSource).Where(r => request.Where!.All(w => Matches(r, w))).ToList();
        var keys = request.Group!.Select(g => (Field: g, Descending: false))
            .Concat(request.Sorted!.Select(s => (Field: s.Name!, Descending: s.Direction == "descending")));
        var comparer = Comparer<object?>.Create(Reflect.Compare);
        IOrderedEnumerable<object>? ordered = null;
        foreach (var (field, descending) in keys)
            ordered = ordered is null
                ? descending ? rows.OrderByDescending(r => Reflect.Get(r, field), comparer) : rows.OrderBy(r => Reflect.Get(r, field), comparer)
                : descending ? ordered.ThenByDescending(r => Reflect.Get(r, field), comparer) : ordered.ThenBy(r => Reflect.Get(r, field), comparer);
        var sorted = ordered?.ToList() ?? rows;
        System.Collections.IEnumerable page = request.Take > 0 ? sorted.Skip(request.Skip).Take(request.Take).ToList() : sorted;
        foreach (var group in request.Group!)
            page = DataUtil.Group<TValue>(page, group, [], 0, request.GroupByFormatter!);
        return new DataResult { Result = page, Count = sorted.Count };
    }

    private static bool Matches(object row, WhereFilter filter)
    {
        if (filter.IsComplex)
        {
            var parts = filter.predicates ?? [];
            return filter.Condition == "or" ? parts.Any(p => Matches(row, p)) : parts.All(p => Matches(row, p));
        }
        var value = Reflect.Get(row, filter.Field);
        if (filter.value is null) return value is null;
        var (text, wanted) = (Reflect.Display(value), Reflect.Display(filter.value));
        var comparison = filter.IgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture;
        return filter.Operator switch
        {
            "contains" => text.Contains(wanted, comparison),
            "startswith" => text.StartsWith(wanted, comparison),
            _ => Reflect.Compare(value, filter.value) == 0 || string.Equals(text, wanted, comparison),
        };
    }

    private static IEnumerable<object> Leaves(IEnumerable<object> items) =>
        items.SelectMany(i => i is StandInGroup g ? Leaves(g.Items) : [i]);

    // ---- user actions ----

    private Task SortAsync(string field, bool multi)
    {
        var index = _sorts.FindIndex(s => s.Field == field);
        SortDirection? next = index < 0 ? SortDirection.Ascending : _sorts[index].Direction == SortDirection.Ascending ? SortDirection.Descending : null;
        if (!(multi && AllowMultiSorting)) _sorts.RemoveAll(s => s.Field != field);
        index = _sorts.FindIndex(s => s.Field == field);
        if (next is null) _sorts.RemoveAt(index);
        else if (index >= 0) _sorts[index] = (field, next.Value);
        else _sorts.Add((field, next.Value));
        return LoadAsync();
    }

    private Task FilterAsync(GridColumn column, string? text)
    {
        var field = column.Field!;
        if (string.IsNullOrWhiteSpace(text)) _filters.Remove(field);
        else
        {
            text = text.Trim();
            var decimalText = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? text.Replace('.', ',') : text;
            object value = column.Type switch
            {
                ColumnType.Double when double.TryParse(decimalText, NumberStyles.Float, CultureInfo.CurrentCulture, out var n) => n,
                ColumnType.DateTime when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
                ColumnType.Boolean when bool.TryParse(text, out var flag) => flag,
                _ => text,
            };
            var op = column.FilterSettings?.Operator.ToString().ToLowerInvariant() ?? (column.Type == ColumnType.String ? "startswith" : "equal");
            _filters[field] = new WhereFilter { Field = field, Operator = op, value = value, IgnoreCase = true };
        }
        _page = 1;
        return LoadAsync();
    }

    private Task GroupAsync(string? field, bool on)
    {
        if (field is null || on == _groups.Contains(field)) return Task.CompletedTask;
        if (on) _groups.Add(field); else _groups.Remove(field);
        return LoadAsync();
    }

    private async Task SelectAsync(object row, bool toggle)
    {
        var events = Events;
        if (ReferenceEquals(row, _selected))
        {
            if (!toggle) return;
            _selected = null;
            if (events is not null) await events.RowDeselected.InvokeAsync(new RowDeselectEventArgs<TValue>());
            return;
        }
        if (_selected is not null && events is not null) await events.RowDeselected.InvokeAsync(new RowDeselectEventArgs<TValue>());
        _selected = row;
        if (events is not null) await events.RowSelected.InvokeAsync(new RowSelectEventArgs<TValue> { Data = (TValue)row });
    }

    private async Task DropAsync(object target)
    {
        if (_dragged is not { } dragged || Events is not { } events) return;
        _dragged = null;
        var order = DataSource is null ? Leaves(_view).ToList() : Reflect.Items(DataSource).ToList();
        var args = new RowDroppingEventArgs<TValue> { Data = [(TValue)dragged], DropIndex = order.IndexOf(target) };
        // Not cancelled or cancelled, the stand-in leaves the rows' order to the caller's data.
        await events.RowDropping.InvokeAsync(args);
    }

    /// <summary>Raised once per load, during the render: the handlers' classes are in before the rows are drawn.</summary>
    private void RaiseBound()
    {
        _boundVersion = _version;
        _rowCss.Clear();
        _cellCss.Clear();
        if (Events is not { } events) return;
        foreach (var row in Leaves(_view))
        {
            if (events.RowDataBound.HasDelegate)
                _ = events.RowDataBound.InvokeAsync(new RowDataBoundEventArgs<TValue> { Data = (TValue)row, Row = _rowCss[row] = new StandInElement() });
            if (!events.QueryCellInfo.HasDelegate) continue;
            var cells = _cellCss[row] = [];
            foreach (var column in Columns.Where(c => c.Field is not null))
                _ = events.QueryCellInfo.InvokeAsync(new QueryCellInfoEventArgs<TValue> { Data = (TValue)row, Column = column, Cell = cells[column] = new StandInElement() });
        }
    }

    // ---- rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<IGridOwner>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
        b.OpenComponent<StandInPart>(4);
        b.AddComponentParameter(5, "Content", (RenderFragment)RenderGrid);
        b.AddComponentReferenceCapture(6, p => _part = (StandInPart)p);
        b.CloseComponent();
    }

    private string HeaderOf(string field) => Columns.FirstOrDefault(c => c.Field == field)?.HeaderText ?? field;

    private static string? AlignStyle(TextAlign align) => align switch
    {
        TextAlign.Right => "text-align:right;",
        TextAlign.Center => "text-align:center;",
        TextAlign.Justify => "text-align:justify;",
        _ => null,
    };

    private void RenderGrid(RenderTreeBuilder b)
    {
        if (_ready && _boundVersion != _version) RaiseBound();
        var groups = GroupSettings;
        var columns = Columns.Where(c => c.Visible && (groups?.ShowGroupedColumn ?? true || c.Field is null || !_groups.Contains(c.Field))).ToList();
        var detail = Part<GridTemplates>()?.DetailTemplate;
        var span = columns.Count + _groups.Count + (detail is null ? 0 : 1);

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", Css("e-control e-grid e-lib", CssClass));
        b.AddAttribute(2, "style", "position:relative");
        Splat(b, 3);
        if (AllowGrouping && groups?.ShowDropArea == true) RenderDropArea(b);
        if (_chooserOpen) RenderChooser(b);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "e-gridcontent");
        b.OpenElement(6, "table");
        b.AddAttribute(7, "class", "e-table");
        b.AddAttribute(8, "role", "grid");
        b.OpenElement(9, "thead");
        b.AddAttribute(10, "class", "e-gridheader");
        b.OpenElement(11, "tr");
        b.AddAttribute(12, "class", "e-columnheader");
        Indent(b, 13, "th", "e-grouptopleftcell", _groups.Count + (detail is null ? 0 : 1));
        foreach (var column in columns)
        {
            b.OpenRegion(14);
            RenderHeader(b, column, groups);
            b.CloseRegion();
        }
        b.CloseElement();
        if (AllowFiltering)
        {
            b.OpenElement(15, "tr");
            b.AddAttribute(16, "class", "e-filterbar");
            Indent(b, 17, "th", "e-filterbarcell", _groups.Count + (detail is null ? 0 : 1));
            foreach (var column in columns)
            {
                b.OpenRegion(18);
                RenderFilterCell(b, column);
                b.CloseRegion();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(19, "tbody");
        if (_view.Count == 0)
        {
            b.OpenElement(20, "tr");
            b.AddAttribute(21, "class", "e-emptyrow");
            b.OpenElement(22, "td");
            b.AddAttribute(23, "colspan", span);
            b.AddContent(24, Caption("Grid_EmptyRecord"));
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            var index = 0;
            RenderItems(b, _view, 0, "", columns, span, detail, ref index);
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        if (AllowPaging) RenderPager(b);
        b.CloseElement();
    }

    private static void Indent(RenderTreeBuilder b, int seq, string tag, string css, int count)
    {
        for (var i = 0; i < count; i++)
        {
            b.OpenElement(seq, tag);
            b.AddAttribute(seq + 1, "class", css);
            b.CloseElement();
        }
    }

    private void RenderHeader(RenderTreeBuilder b, GridColumn column, GridGroupSettings? groups)
    {
        var sortIndex = column.Field is null ? -1 : _sorts.FindIndex(s => s.Field == column.Field);
        var sortable = AllowSorting && column.AllowSorting && column.Field is not null;
        var groupable = AllowGrouping && column.AllowGrouping && column.Field is not null;
        b.OpenElement(0, "th");
        b.AddAttribute(1, "class", Css("e-headercell", sortIndex < 0 ? null : _sorts[sortIndex].Direction == SortDirection.Ascending ? "e-ascending" : "e-descending"));
        b.AddAttribute(2, "style", Css(column.Width is null ? null : $"width:{Size(column.Width)};", column.MinWidth is null ? null : $"min-width:{Size(column.MinWidth)};", AlignStyle(column.TextAlign)));
        b.AddAttribute(3, "aria-sort", sortIndex < 0 ? null : _sorts[sortIndex].Direction == SortDirection.Ascending ? "ascending" : "descending");
        if (sortable) b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SortAsync(column.Field!, e.CtrlKey || e.ShiftKey)));
        if (groupable)
        {
            b.AddAttribute(5, "draggable", "true");
            b.AddAttribute(6, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggedColumn = column.Field));
        }
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "e-headertext");
        if (column.HeaderTemplate is { } header) b.AddContent(9, header(column));
        else b.AddContent(10, column.HeaderText ?? column.Field);
        b.CloseElement();
        if (sortIndex >= 0)
        {
            b.OpenElement(11, "span");
            b.AddAttribute(12, "class", "e-sortfilterdiv");
            b.AddContent(13, (_sorts[sortIndex].Direction == SortDirection.Ascending ? "▲" : "▼") + (_sorts.Count > 1 ? (sortIndex + 1).ToString(CultureInfo.InvariantCulture) : ""));
            b.CloseElement();
        }
        if (groupable && groups?.ShowToggleButton == true)
        {
            var grouped = _groups.Contains(column.Field!);
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", Css("e-grptogglebtn", grouped ? "e-toggleungroup" : "e-togglegroup"));
            b.AddAttribute(16, "role", "button");
            b.AddAttribute(17, "title", Caption(grouped ? "Grid_Ungroup" : "Grid_Group"));
            b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GroupAsync(column.Field, !grouped)));
            b.AddEventStopPropagationAttribute(19, "onclick", true);
            b.AddContent(20, grouped ? "⊟" : "⊞");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderFilterCell(RenderTreeBuilder b, GridColumn column)
    {
        b.OpenElement(0, "th");
        b.AddAttribute(1, "class", "e-filterbarcell");
        if (column.Field is { } field && column.AllowFiltering)
        {
            var current = _filters.GetValueOrDefault(field)?.value;
            b.OpenElement(2, "input");
            b.AddAttribute(3, "class", "e-input e-filtertext");
            b.AddAttribute(4, "type", column.Type == ColumnType.DateTime ? "date" : "text");
            b.AddAttribute(5, "value", current is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Reflect.Display(current));
            b.AddAttribute(6, "aria-label", column.HeaderText ?? field);
            b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FilterAsync(column, e.Value as string)));
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderItems(RenderTreeBuilder b, IEnumerable<object> items, int level, string path, List<GridColumn> columns,
        int span, RenderFragment<object>? detail, ref int index)
    {
        foreach (var item in items)
        {
            if (item is StandInGroup group)
            {
                var key = path + "/" + group.Field + "=" + group.KeyText;
                var open = !_collapsed.Contains(key);
                b.OpenRegion(0);
                b.OpenElement(0, "tr");
                b.AddAttribute(1, "class", "e-groupcaptionrow");
                Indent(b, 2, "td", "e-indentcell", level);
                b.OpenElement(4, "td");
                b.AddAttribute(5, "class", open ? "e-recordplusexpand" : "e-recordpluscollapse");
                b.AddAttribute(6, "title", Caption("Grid_Expand"));
                b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_collapsed.Remove(key)) _collapsed.Add(key); }));
                b.AddContent(8, open ? "▾" : "▸");
                b.CloseElement();
                b.OpenElement(9, "td");
                b.AddAttribute(10, "class", "e-groupcaption");
                b.AddAttribute(11, "colspan", Math.Max(1, span - level - 1));
                var header = HeaderOf(group.Field);
                if (GroupSettings?.CaptionTemplate is { } caption)
                    b.AddContent(12, caption(new CaptionTemplateContext { Field = group.Field, Key = group.KeyText, HeaderText = header, Count = group.Count }));
                else b.AddContent(13, $"{header}: {group.KeyText} - {group.Count}");
                b.CloseElement();
                b.CloseElement();
                b.CloseRegion();
                if (open) RenderItems(b, group.Items, level + 1, key, columns, span, detail, ref index);
                continue;
            }
            b.OpenRegion(1);
            RenderRow(b, item, index++, columns, span, detail);
            b.CloseRegion();
        }
    }

    private void RenderRow(RenderTreeBuilder b, object row, int index, List<GridColumn> columns, int span, RenderFragment<object>? detail)
    {
        var selected = ReferenceEquals(row, _selected);
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", Css("e-row", index % 2 == 1 ? "e-altrow" : null, selected ? "e-active" : null,
            _rowCss.TryGetValue(row, out var rowCss) ? string.Join(' ', rowCss.Classes) : null));
        b.AddAttribute(2, "role", "row");
        b.AddAttribute(3, "aria-selected", selected ? "true" : "false");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectAsync(row, e.CtrlKey)));
        if (AllowRowDragAndDrop)
        {
            b.AddAttribute(5, "draggable", "true");
            b.AddAttribute(6, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _dragged = row));
            b.AddEventPreventDefaultAttribute(7, "ondragover", true);
            b.AddAttribute(8, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropAsync(row)));
        }
        Indent(b, 9, "td", "e-indentcell", _groups.Count);
        if (detail is not null)
        {
            var expanded = _expanded.Contains(row);
            b.OpenElement(11, "td");
            b.AddAttribute(12, "class", expanded ? "e-detailrowexpand" : "e-detailrowcollapse");
            b.AddAttribute(13, "title", Caption("Grid_Expand"));
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_expanded.Remove(row)) _expanded.Add(row); }));
            b.AddEventStopPropagationAttribute(15, "onclick", true);
            b.AddContent(16, expanded ? "▾" : "▸");
            b.CloseElement();
        }
        var cells = _cellCss.GetValueOrDefault(row);
        foreach (var column in columns)
        {
            b.OpenElement(17, "td");
            b.AddAttribute(18, "class", Css("e-rowcell", cells?.GetValueOrDefault(column) is { } css ? string.Join(' ', css.Classes) : null));
            b.AddAttribute(19, "style", AlignStyle(column.TextAlign));
            if (column.Template is { } template) b.AddContent(20, template(row));
            else b.AddContent(21, Reflect.Display(Reflect.Get(row, column.Field), column.Format));
            b.CloseElement();
        }
        b.CloseElement();
        if (detail is not null && _expanded.Contains(row))
        {
            b.OpenElement(22, "tr");
            b.AddAttribute(23, "class", "e-detailrow");
            Indent(b, 24, "td", "e-detailindentcell", _groups.Count + 1);
            b.OpenElement(26, "td");
            b.AddAttribute(27, "class", "e-detailcell");
            b.AddAttribute(28, "colspan", Math.Max(1, span - _groups.Count - 1));
            b.AddContent(29, detail(row));
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void RenderDropArea(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-groupdroparea");
        b.AddEventPreventDefaultAttribute(2, "ondragover", true);
        b.AddAttribute(3, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => GroupAsync(_draggedColumn, true)));
        if (_groups.Count == 0) b.AddContent(4, Caption("Grid_GroupDropArea"));
        foreach (var field in _groups.ToList())
        {
            b.OpenElement(5, "span");
            b.AddAttribute(6, "class", "e-groupheadercell");
            b.AddContent(7, HeaderOf(field));
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "e-ungroupbutton");
            b.AddAttribute(10, "role", "button");
            b.AddAttribute(11, "title", Caption("Grid_Ungroup"));
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GroupAsync(field, false)));
            b.AddContent(13, "×");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderChooser(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-popup-backdrop");
        b.AddAttribute(2, "style", "position:fixed;inset:0;z-index:1100");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _chooserOpen = false));
        b.CloseElement();
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "e-ccdlg e-popup e-popup-open");
        b.AddAttribute(6, "style", "position:absolute;right:0;top:0;z-index:1101");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "e-dlg-header");
        b.AddContent(9, Caption("Grid_Columns"));
        b.CloseElement();
        foreach (var column in Columns.Where(c => c.HeaderText is not null || c.Field is not null).ToList())
        {
            b.OpenElement(10, "label");
            b.AddAttribute(11, "class", "e-cc-item");
            b.OpenElement(12, "input");
            b.AddAttribute(13, "type", "checkbox");
            b.AddAttribute(14, "checked", column.Visible);
            // Each checkbox change shows or hides its column at once in this stub, whereas
            // Syncfusion's column chooser applies the changes when its OK button is pressed.
            b.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, column.Toggle));
            b.CloseElement();
            b.AddContent(16, column.HeaderText ?? column.Field);
            b.CloseElement();
        }
        b.OpenElement(17, "button");
        b.AddAttribute(18, "type", "button");
        b.AddAttribute(19, "class", "e-btn e-flat");
        b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _chooserOpen = false));
        b.AddContent(21, Caption("Grid_Close"));
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder b)
    {
        var pages = Math.Max(1, (_total + _pageSize - 1) / _pageSize);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-pager");
        b.AddAttribute(2, "role", "navigation");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "e-pagercontainer");
        // This stub shows up to ten page buttons and has no PageCount setting, while Syncfusion's
        // pager shows PageCount buttons, eight by default.
        var first = Math.Max(1, Math.Min(_page - 4, pages - 9));
        var targets = new List<(string Label, int Page, string Css)> { ("«", 1, "e-first"), ("‹", _page - 1, "e-prev") };
        targets.AddRange(Enumerable.Range(first, Math.Min(10, pages - first + 1)).Select(p => (p.ToString(CultureInfo.CurrentCulture), p, "e-numericitem")));
        targets.AddRange([("›", _page + 1, "e-next"), ("»", pages, "e-last")]);
        foreach (var (label, page, css) in targets)
        {
            var enabled = page >= 1 && page <= pages && page != _page;
            b.OpenElement(5, "button");
            b.AddAttribute(6, "type", "button");
            b.AddAttribute(7, "class", Css("e-link", css, page == _page && css == "e-numericitem" ? "e-currentitem e-active" : null));
            b.AddAttribute(8, "disabled", !enabled);
            b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page)));
            b.AddContent(10, label);
            b.CloseElement();
        }
        b.CloseElement();
        var sizes = Part<GridPageSettings>()?.PageSizes switch
        {
            true => new[] { 5, 10, 12, 20, 50 }.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToList(),
            System.Collections.IEnumerable list and not string => list.Cast<object>().Select(s => Reflect.Display(s)).ToList(),
            _ => null,
        };
        if (sizes is not null)
        {
            b.OpenElement(11, "select");
            b.AddAttribute(12, "class", "e-pagesizes");
            b.AddAttribute(13, "aria-label", Caption("Pager_PageSize"));
            b.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                if (!int.TryParse(e.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)) return Task.CompletedTask;
                (_pageSize, _page) = (Math.Max(1, size), 1);
                return LoadAsync();
            }));
            foreach (var size in sizes)
            {
                b.OpenElement(15, "option");
                b.AddAttribute(16, "value", size);
                b.AddAttribute(17, "selected", size == _pageSize.ToString(CultureInfo.InvariantCulture));
                b.AddContent(18, size);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "e-parentmsgbar");
        b.AddContent(21, string.Format(CultureInfo.CurrentCulture, Caption("Pager_Info"), _page, pages, _total));
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>A one-sheet .xlsx workbook: a header row, then numbers as numbers and everything else as text.</summary>
internal static class Xlsx
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static byte[] Write(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        var sheet = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"{Main}\"><sheetData>");
        var r = 0;
        foreach (var row in rows.Prepend(headers.Cast<object?>().ToList()))
        {
            sheet.Append($"<row r=\"{++r}\">");
            for (var c = 0; c < row.Count; c++)
            {
                var cell = Column(c) + r;
                sheet.Append(row[c] is { } n && Reflect.IsNumber(n)
                    ? $"<c r=\"{cell}\"><v>{Convert.ToString(n, CultureInfo.InvariantCulture)}</v></c>"
                    : $"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(Reflect.Display(row[c]))}</t></is></c>");
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Add(string name, string content)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Add("_rels/.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{PackageRel}\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Add("xl/workbook.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Add("xl/_rels/workbook.xml.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{PackageRel}\"><Relationship Id=\"rId1\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Add("xl/worksheets/sheet1.xml", sheet.ToString());
        }
        return stream.ToArray();
    }

    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);
}
