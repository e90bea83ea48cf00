using Microsoft.JSInterop;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.SplitButtons;
using System.Globalization;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Lists;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using Action = Syncfusion.Blazor.Grids.Action;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// The view-driven workbench: given only a key, it loads the schema and the
/// caller's layout and renders a columned, filterable, sortable grid with a
/// personal layout, saved layouts, company layouts and tools (group by, export).
/// Reusable anywhere via `ConfigurableGrid`.
/// </summary>
public partial class ConfigurableGrid : PluginComponentBase
{
    [Parameter]
    public IReadOnlyList<ListAction<ListRow>>? Actions { get; set; }

    [Parameter]
    public RenderFragment<ListRow>? RowActions { get; set; }

    /// <summary>Row detail template, shown via the grid's detail expansion.</summary>
    [Parameter]
    public RenderFragment<ListRow>? DetailTemplate { get; set; }

    /// <summary>Root page's own top-part commands, rendered at the front of the central ribbon's main menu.</summary>
    [Parameter]
    public RenderFragment? Toolbar { get; set; }

    /// <summary>Root page's own ribbon commands, filtered by rights before they join the grid's.</summary>
    [Parameter]
    public IReadOnlyList<RibbonAction>? RibbonActions { get; set; }

    /// <summary>
    /// A fixed filter ANDed with everything the user does. Changing it narrows
    /// the grid back to the first page (a one-record filter must not stay on an
    /// empty page 4); the column filters, sorting and grouping the user made go on.
    /// </summary>
    [Parameter]
    public ListFilter? FixedFilter { get; set; }

    [Parameter]
    public IReadOnlySet<string>? HiddenColumns { get; set; }

    /// <summary>
    /// This falls back to the factory panel, and is empty until the layouts load.
    /// </summary>
    private IReadOnlyList<string> PanelFields =>
        _layout?.Panel ?? _layouts?.Factory.Panel ?? [];

    private string SourceText => _unsaved
        ? L["Lists.Source.Unsaved"]
        : L["Lists.Source." + _layouts.Source];

    protected override async Task OnParametersSetAsync()
    {
        // The central ribbon pays the rights check once per change across the whole
        // page, not once per grid — a report's detail grid would otherwise be a
        // second network call on every open.
        if (!ReferenceEquals(_appliedRibbonActions, RibbonActions))
        {
            _appliedRibbonActions = RibbonActions;
            _ribbonActions = await (RibbonActions ?? []).AllowedAsync(HasPermissionAsync);
        }

        // The caller's and the registered actions reload when the passed set or the list changes.
        if (!_actionsLoaded || !ReferenceEquals(_appliedActions, Actions) || _loadedKey != ListKey)
        {
            _actionsLoaded = true;
            _appliedActions = Actions;
            await LoadActionsAsync();
        }

        if (!ReferenceEquals(_appliedFixedFilter, FixedFilter))
        {
            _appliedFixedFilter = FixedFilter;
            // On a new list key the filter is taken as is and the load below starts from scratch,
            // so there is no page reset.
            if (_loadedKey == ListKey && _grid is not null)
            {
                // The page moves first so that the refresh queries page 1 and not the old page.
                await _grid.GoToPageAsync(1);
                await _grid.Refresh();
            }
        }

        // The key counts as loaded from the next line on, so a later parameter set for the same
        // key never reloads the schema, even if the load below throws.
        if (_loadedKey == ListKey) return; // same list: the user's layout is the state now
        _loadedKey = ListKey;

        await TryAsync(async () =>
        {
            _schema = await Api.GetAsync<ListSchemaDto>($"api/lists/{ListKey}/schema");
            await LoadPanelAsync();
            await LoadLayoutsAsync();
        });
    }


    protected override void OnInitialized()
    {
        base.OnInitialized();
        // A switch of company, contract or subcontractor repeats the last query
        // in the new context — one flow for every data source.
        WorkContext.Changed += OnWorkContextChanged;
    }

    /// <summary>The working context changed.</summary>
    private void OnWorkContextChanged() => InvokeAsync(RefreshAsync);

    /// <summary>Re-runs the last query and drops any stale selection — the grid's own reload paths, exposable to its siblings.</summary>
    public async Task RefreshAsync()
    {
        // The rows are about to reload, so the old selection would point at stale data.
        _selected = null;
        if (_grid is not null) await _grid.Refresh();
    }

    private IReadOnlyList<RibbonAction> RibbonItems()
    {
        var items = _ribbonActions.ToList();

        var arrangement = _arrangement;
        if (arrangement is not null)
        {
            // The position counts on from the buttons into the menu. With 2 buttons and a menu of
            // 3 paths, one of them already a button, the positions are 0 and 1 for the buttons and
            // 2 and 3 for the menu.
            var position = 0;
            foreach (var path in arrangement.Buttons)
                if (ActionOf(path) is { } button) items.Add(button.ForSelected(() => _selected, position++));
            foreach (var path in arrangement.Menu.Where(path => !arrangement.Buttons.Contains(path)))
                if (ActionOf(path) is { } more) items.Add(more.ForSelected(() => _selected, position++, inMenu: true));
        }

        // Export is offered only when at least one format exists. Tools use Order 20 and up, so
        // they sort after export in the data group.
        if (_layouts?.ExportFormats is { Count: > 0 })
            items.Add(new RibbonAction
            {
                Key = "list.export",
                LabelKey = "Lists.ExportData",
                Icon = "e-icons e-download",
                Group = "data",
                Order = 10,
                Run = OpenExportAsync,
            });

        // The registered tools join once the layouts are loaded.
        if (_layouts is not null)
            items.AddRange(_tools.Select(tool => new RibbonAction
            {
                Key = tool.Key,
                LabelKey = tool.LabelKey,
                Icon = tool.Icon,
                Group = "data",
                Order = 20 + tool.Order,
                Run = () => OpenToolAsync(tool),
                Receiver = this,
            }));

        // Only a list the user or the company may customize offers the column chooser.
        if (_layouts is { } forView && (forView.CanCustomize || forView.CanSetCompany))
            items.Add(new RibbonAction
            {
                Key = "list.columns",
                LabelKey = "Lists.Columns",
                Icon = "e-icons e-settings",
                Group = "view",
                Order = 10,
                Run = OpenChooserAsync,
            });

        items.Add(new RibbonAction
        {
            Key = "list.group",
            LabelKey = _groupArea || _groupAliases.Length > 0 ? "Lists.Group.Hide" : "Lists.Group.Show",
            Icon = "e-icons e-group-1",
            Group = "view",
            Order = 15,
            Run = ToggleGroupingAsync,
        });
        items.Add(new RibbonAction
        {
            Key = "list.refresh",
            LabelKey = "Common.Refresh",
            Icon = "e-icons e-refresh",
            Group = "view",
            Order = 20,
            Run = RefreshAsync,
        });
        return items;
    }

    /// <summary>
    /// Export the grid as it stands: opens the export dialog with the current
    /// view and the row total.
    /// </summary>
    private async Task OpenExportAsync()
    {
        // Before the export dialog exists the command does nothing.
        if (_export is not null)
            _export.Open(ListKey, L[_schema.TitleKey], await ViewAsync(), _layouts!.ExportFormats, _lastTotal);
    }

    /// <summary>What the grid shows right now — its columns, groups, sorting and
    /// filters — the common logic shared by export and the tools.</summary>
    private async Task<ListExportRequest> ViewAsync()
    {
        // The filter is the one from the last query, while columns, groups and sort come from the
        // capture. Rules stay null when there are none.
        var capture = await CaptureAsync();
        return new ListExportRequest
        {
            Columns = capture.Columns.ToList(),
            Group = capture.Group?.ToList() ?? [],
            Sort = capture.Sort.ToList(),
            Filter = _lastFilter,
            Rules = capture.Rules?.ToList(),
        };
    }

    /// <summary>
    /// Launches the clicked tool with the grid as it stands — the same view an
    /// export captures, live groups included; the tool renders in place of the
    /// grid until closed.
    /// </summary>
    private async Task OpenToolAsync(ListToolDefinition tool)
    {
        // The view is captured before _tool is set, so the tool opens on a finished context.
        _toolContext = new ListToolContext(ListKey, L[_schema.TitleKey], _schema, await ViewAsync(), _layouts!.ExportFormats);
        _tool = tool;
        StateHasChanged();
    }

    /// <summary>The open tool's parameters — declared upstream, bound here.</summary>
    private Dictionary<string, object?> ToolParameters() => new()
    {
        [ListToolDefinition.ContextParameter] = _toolContext,
        [ListToolDefinition.OnCloseParameter] = EventCallback.Factory.Create(this, () => _tool = null),
    };

    /// <summary>
    /// The group header, server layer: header · value (rows), with boolean and
    /// enum values readable and empty groups labelled — not the grid-client
    /// default with "True"/"False".
    /// </summary>
    private string GroupCaption(CaptionTemplateContext caption)
    {
        // The column may be absent, and then only the missing, empty or raw cases apply.
        var column = _columns.FirstOrDefault(c => c.Alias == caption.Field);
        // A prefixed enum is checked before a boolean. A stored "null" reads as missing. For a
        // Boolean column the caption reads "Paid: Yes (12)".
        var value = caption.Key switch
        {
            null or "null" => "—",
            // An enum prints through the same mechanism the grid cell does —
            // Invoice, Moving_certificate — not the raw body term.
            { } key when column?.Field.ValuePrefix is { } prefix => L[prefix + key],
            { } key when column?.Field.Type == ListFieldType.Boolean && bool.TryParse(key, out var flag)
                => L[flag ? "Common.Yes" : "Common.No"],
            { Length: 0 } => "—",
            var key => key,
        };
        return $"{caption.HeaderText}: {value} ({caption.Count})";
    }

    /// <summary>The button's own on/off: hide clears every group and forgets the last ones.</summary>
    private async Task ToggleGroupingAsync()
    {
        // The test matches the label logic in RibbonItems: an open group area or active groups
        // both count as on.
        if (_groupArea || _groupAliases.Length > 0)
        {
            _groupArea = false;
            // The grid is asked to clear only when something is grouped.
            if (_grid is not null && _groupAliases.Length > 0) await _grid.ClearGroupingAsync();
            _groupAliases = [];
            _lastGroup = [];
        }
        else _groupArea = true;
    }

    /// <summary>A row selected: the ribbon's report buttons enable with the selection.</summary>
    private void OnRowSelected(RowSelectEventArgs<ExpandoObject> args)
    {
        // Null data counts as a deselection.
        _selected = args.Data is not null ? new ListRow(args.Data) : null;
        StateHasChanged();
    }

    private void OnRowDeselected(RowDeselectEventArgs<ExpandoObject> args)
    {
        _selected = null;
        StateHasChanged();
    }

    /// <summary>
    /// The draft is seeded when the chooser opens and saved when it (or a
    /// column) closes — under the ribbon the menu and the dialog that edits it
    /// are separate, so the immediate-save seam would land on a disposed
    /// dialog. The company default stays visible as an option, not hidden.
    /// </summary>
    private string UserPosition => Appearance.UserPosition?.ToString() ?? "";

    private void LoadPositionDraft()
    {
        _positionOptions =
        [
            new("", L["Lists.Ribbon.CompanyDefault", L["Enum.RibbonPosition." + Appearance.CompanyPosition]]),
            .. Enum.GetValues<RibbonPosition>().Select(p => new PositionOption(p.ToString(), L["Enum.RibbonPosition." + p])),
        ];
        // With no user position the draft is "", which selects the company-default option.
        _positionDraft = UserPosition;
    }

    private async Task ApplyPositionAsync()
    {
        // Nothing is saved when the choice is unchanged. The empty company-default value does not
        // parse, so it stores null and clears the user's own choice.
        if (_positionDraft != UserPosition)
            await TryAsync(() => Appearance.SetAsync(Enum.TryParse<RibbonPosition>(_positionDraft, out var position) ? position : null),
                "Lists.Ribbon.Saved");
    }

    /// <summary>
    /// The review screen state survives navigation — the back button lands
    /// in the same filter, sort and columns, no refreshing needed.
    /// </summary>
    private string StateKey => "prilenix.list:" + ListKey + ":" + Navigation.ToBaseRelativePath(Navigation.Uri).Split('#')[0];

    /// <summary>The key the last state was saved under, kept for the final write in Dispose.</summary>
    private string? _stateKey;

    private async Task<GridState?> LoadStateAsync()
    {
        try
        {
            // The key holds the list key and the page path without its fragment, so the same list
            // on two pages keeps two states.
            var json = await JS.InvokeAsync<string?>("prilenix.sessionGet", StateKey);
            return json is null ? null : JsonSerializer.Deserialize<GridState>(json, ApiJson.Options);
        }
        // A stored state of another shape or a failed session read counts as no state.
        catch (Exception e) when (e is JsonException or JSException) { return null; }
    }

    private void SaveState(GridState state)
    {
        _current = state;
        _stateKey = StateKey;
        // The write is not awaited. _current keeps the state so that Dispose can write it again
        // together with the scroll position.
        _ = JS.InvokeVoidAsync("prilenix.sessionSet", _stateKey, JsonSerializer.Serialize(state, ApiJson.Options)).AsTask();
    }

    protected override void Dispose(bool disposing)
    {
        // Only an in-process runtime can be called synchronously here; elsewhere the last stored
        // state is the one SaveState wrote, without a scroll position.
        if (disposing && _current is { } state && _stateKey is { } key &&
            JS is IJSInProcessRuntime inProcess)
        {
            // Disposal cannot await: the captured state is written synchronously,
            // stamped with the viewport — a back jump never lands mid-page.
            try
            {
                var scroll = inProcess.Invoke<int>("prilenix.scrollTop");
                inProcess.InvokeVoid("prilenix.sessionSet", key, JsonSerializer.Serialize(state with { Scroll = scroll }, ApiJson.Options));
            }
            catch (JSException)
            {
                // The circuit was already gone — losing the last state is harmless.
            }
        }

        // This pairs with the subscription in OnInitialized, so a disposed grid no longer
        // refreshes.
        if (disposing) WorkContext.Changed -= OnWorkContextChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// The query, persistable: the filter flattened to its leaves, keyed by
    /// the grid field, with invariant values.
    /// </summary>
    private IEnumerable<SavedFilter> Leaves(IEnumerable<WhereFilter>? filters)
    {
        foreach (var filter in filters ?? [])
        {
            // Complex nodes are flattened recursively, so and/or nesting is lost and only the
            // leaves stay. A leaf with no field or an unknown operator is dropped.
            if (filter.IsComplex) { foreach (var leaf in Leaves(filter.predicates)) yield return leaf; continue; }
            if (filter.Field is not null && Enum.TryParse<Operator>(filter.Operator, ignoreCase: true, out var op))
                yield return new SavedFilter(filter.Field, op, Invariant(filter.value));
        }
    }

    /// <summary>A typed filter value: the query carries the browser value's text, the provider expects its control type.</summary>
    private object? FilterValue(SavedFilter filter)
    {
        if (filter.Value is null) return null;
        // An alias with no known path or field keeps the raw text.
        var type = _pathByAlias.TryGetValue(filter.Field, out var path) ? FieldOf(path)?.Type : null;
        return type switch
        {
            ListFieldType.Number when decimal.TryParse(filter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            ListFieldType.Date when DateTimeOffset.TryParse(filter.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) => value.LocalDateTime,
            ListFieldType.Boolean when bool.TryParse(filter.Value, out var flag) => flag,
            _ => filter.Value,
        };
    }

    /// <summary>
    /// A cell's text, enum values localized: where the row carries a link for
    /// the column, the text is wrapped in an InternalLink.
    /// </summary>
    private RenderFragment LinkCell(Column column, IDictionary<string, object?> row) => builder =>
    {
        var value = row.TryGetValue(column.Alias, out var found) ? found : null;
        string text = column.Field.ValuePrefix is { } prefix && value is not null
            ? L[prefix + value] : column.Display(value);
        // A link is drawn only when the row carries a string under alias + "__link" and the text
        // is not empty, so an empty cell gets no empty link.
        if (row.TryGetValue(LinkAlias(column.Alias), out var link) && link is string url && text.Length > 0)
        {
            builder.OpenComponent<InternalLink>(0);
            builder.AddAttribute(1, nameof(InternalLink.Href), url);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(3, text);
        }
    };

    /// <summary>
    /// An alias "Number" gives "Number__link".
    /// </summary>
    private static string LinkAlias(string alias) => alias + "__link";

    /// <summary>
    /// The provider's actions, filtered by rights — re-runnable on permissions
    /// loaded after first render.
    /// </summary>
    private async Task LoadActionsAsync()
    {
        // The registered actions of this list (or payment report) join the caller's —
        // the caller's own button with the same key wins, the registered one adds nothing.
        var passed = Actions ?? [];
        var contributed = RegisteredActions
            .Where(a => a.ListKey == ListKey)
            .Select(a => a.ToAction(Services, RefreshAsync));
        // The caller's actions come first in the concatenation, so First keeps the caller's action
        // for a shared key. The document-type filter runs before the permission checks, so hidden
        // kinds cost no check.
        _actions = (await passed.Concat(contributed)
            .GroupBy(a => a.Key)
            .Select(g => g.First())
            // A button of a document kind whose section is hidden does not show.
            .Where(a => a.DocumentType is null || DocumentTypes.IsEnabled(a.DocumentType))
            .ToList()
            .AllowedAsync(HasPermissionAsync)).ToList();

        // A tool is offered only with its permission, if it names one.
        var tools = new List<ListToolDefinition>();
        // Permission checks run one at a time, and the tools keep their Order.
        foreach (var definition in RegisteredTools.OrderBy(t => t.Order))
        {
            var allowed = definition.Permission is null || await HasPermissionAsync(definition.Permission);
            if (allowed) tools.Add(definition);
        }
        _tools = tools;

        // Without a layout the arrangement waits for Show, which builds it from the layout.
        if (_layout is not null)
            _arrangement = _actions.Arrange(_layout.Actions);
    }

    /// <summary>Hands a layout to the grid: columns, sorting, paging, grouping and rules.</summary>
    private void Show(ListLayout layout, bool unsaved)
    {
        _layout = layout;
        _arrangement = _actions.Arrange(layout.Actions);
        _unsaved = unsaved;
        _lastSort = [.. layout.Sort];
        _lastPageSize = layout.PageSize;
        // Columns whose field is not found in the schema, or whose path is in HiddenColumns, are
        // dropped. HiddenColumns takes effect only when a layout is shown.
        _columns = layout.Columns
            .Select(c => (Layout: c, Field: FieldOf(c.Path)))
            .Where(c => c.Field is not null && HiddenColumns?.Contains(c.Layout.Path) != true)
            .Select(c => new Column(c.Layout.Path, ListRow.Alias(c.Layout.Path), Header(c.Layout.Path), c.Field!, c.Layout.Width))
            .ToList();
        // ToDictionary throws if two shown columns share an alias.
        _pathByAlias = _columns.ToDictionary(c => c.Alias, c => c.Path);
        foreach (var sort in layout.Sort)
            _pathByAlias.TryAdd(ListRow.Alias(sort.Path), sort.Path);
        // Grouping keeps only paths that are shown as columns, matched case-insensitively.
        _lastGroup = [.. (layout.Group ?? []).Where(p => _columns.Any(c => string.Equals(c.Path, p, StringComparison.OrdinalIgnoreCase)))];
        _groupAliases = [.. _lastGroup.Select(p => ListRow.Alias(p))];
        CompileRules(layout);
        _version++;
    }

    /// <summary>
    /// Back/Forward restores the scrolled position: the rows come from the
    /// server, so the jump lands a beat later, after the rows render.
    /// </summary>
    private async Task ScrollLaterAsync(int top)
    {
        // Rows arrive from the server after render, so the scroll waits 150 ms for them.
        await Task.Delay(150);
        try { await JS.InvokeVoidAsync("prilenix.scrollTo", top); }
        catch (JSException) { } // the circuit closed before the page settled
    }

    /// <summary>
    /// A column's filter bar attributes: a plain text column filters with
    /// <c>contains</c>, every other column gets none.
    /// </summary>
    private static IReadOnlyDictionary<string, object> TextFilter(Column column) =>
        column.Field.Type == ListFieldType.Text && column.Field.ValuePrefix is null ? ContainsFilter : NoAttributes;

    /// <summary>
    /// The panel filter, the fixed filter and the user's filters, joined with AND —
    /// a column filter cannot drop a fixed constraint.
    /// </summary>
    private ListFilter? Combine(List<ListFilter> userFilters)
    {
        // Each insert goes to the front, so the order ends up as fixed, panel, then the user's
        // filters. This mutates the list passed in.
        if (_panelFilter is not null)
            userFilters.Insert(0, _panelFilter);

        if (FixedFilter is not null)
            userFilters.Insert(0, FixedFilter);

        // No filters at all means no query filter. A single filter is still wrapped in an "and"
        // node.
        return userFilters.Count <= 0 ? null : new ListFilter { Logic = "and", Children = userFilters };
    }
}
