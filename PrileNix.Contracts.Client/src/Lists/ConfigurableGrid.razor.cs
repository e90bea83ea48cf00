/*
 * Hosts a Syncfusion grid of ExpandoObject rows for a configurable list, keeping the loaded
 * schema, layout, filter and selection state in fields. Layout rules are compiled into a rule set,
 * and their resolvable paths join the layout columns and extra paths in each query request. While
 * rendering, row and cell events resolve those rules against the bound row to add CSS classes, and
 * rule cells and FormatValue turn values into culture-aware text. SelectAllAsync pages through the
 * list query endpoint with the last filter and sort to mark matching rows in the bound selection.
 */
using System.Collections;
using System.Dynamic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.SplitButtons;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// The shared configurable list grid.
/// </summary>
public partial class ConfigurableGrid : PluginComponentBase
{
    /// <summary>
    /// 256 KiB, that is 262,144 bytes.
    /// </summary>
    private const int MaxImportBytes = 256 * 1024;

    private SfGrid<ExpandoObject> _grid = default!;
    private ListSchemaDto? _schema;
    private ListLayoutsResponse? _layouts;
    private ListLayout? _layout;
    private bool _unsaved;
    private int _lastPageSize;
    private bool _chooserOpen;
    private int _version;
    private string? _loadedKey;
    private ListExportDialog _export = default!;
    private ListToolDefinition? _tool;
    private ListToolContext? _toolContext;
    /// <summary>
    /// Filter of the most recent query, reused by SelectAllAsync so a bulk selection matches what
    /// the grid last showed.
    /// </summary>
    private ListFilter _lastFilter = new();
    private long _lastTotal;
    private IReadOnlyList<ListAction<ListRow>>? _appliedActions;
    private bool _actionsLoaded;
    private ListActionsArrangement _arrangement = new([], [], ListButtonStyle.Icon);
    private ListButtonStyle _styleDraft = ListButtonStyle.Icon;
    private IReadOnlyList<RibbonAction>? _appliedRibbonActions;
    private ListRow? _selected;
    private bool _groupArea;
    private ListFilter? _appliedFixedFilter;
    private ListPanelState? _panelState;
    private ListFilter _panelFilter = new();
    private GridState? _restore;
    private bool _scrollPending;
    private GridState? _current;
    private int? _dragged;
    private int? _dragOver;

    [Parameter] public ListSelection? Selection { get; set; }
    [Parameter] public bool LinksWithSelection { get; set; }
    [Parameter] public IReadOnlyList<string>? ExtraPaths { get; set; }

    /// <summary>
    /// Returns 0 without a selection or layout; otherwise returns the server's total, which can
    /// exceed the number of rows actually selected when max is smaller.
    /// </summary>
    public async Task<long> SelectAllAsync(int max)
    {
        if (Selection is null || _layout is null) return 0;
        long total = 0;
        var rows = new List<ListRow>();

        async Task CollectAsync()
        {
            var offset = 0;
            int page;

            // Pages of at most 100 rows are requested until a page is empty, the server total is
            // reached or max rows are gathered. With max 250 the takes are 100, 100, then 50,
            // stopping at offset 250.
            do
            {
                var result = await Api.PostAsync<QueryResult>($"api/lists/{ListKey}/query", new ListQueryRequest
                {
                    Skip = offset,
                    Take = Math.Clamp(Math.Min(100, max - offset), 1, 100),
                    Filter = _lastFilter,
                    Sort = [.. _lastSort],
                    Columns = QueryPaths(),
                });
                total = result.Total;
                page = result.Rows.Count;
                rows.AddRange(result.Rows.Select(row => new ListRow(ToRow(row))));
                offset += page;
            } while (page > 0 && offset < total && offset < max);
        }

        await TryAsync(() => CollectAsync());

        // All gathered rows are marked in one call after paging ends, not page by page.
        Selection.SetMany(rows, selected: true);
        return total;
    }

    private void ShowSelectionPage(IEnumerable<ExpandoObject> rows) =>
        Selection?.ShowPage(rows.Select(row => new ListRow(row)).ToList());

    /// <summary>
    /// Null or Default colors add no class, and each other color adds a class ending in its
    /// lowercased enum name, so the result may be empty.
    /// </summary>
    private static string[] Classes(ListRuleResult result) =>
    [
        .. result.Text is null or ListRuleColor.Default ? Array.Empty<string>() : new[] { $"app-rule-fg-{Name(result.Text.Value)}" },
        .. result.Background is null or ListRuleColor.Default ? Array.Empty<string>() : new[] { $"app-rule-bg-{Name(result.Background.Value)}" },
        .. result.Bold ? new[] { "app-rule-bold" } : Array.Empty<string>(),
        .. result.Italic ? new[] { "app-rule-italic" } : Array.Empty<string>(),
    ];

    private static string Name(ListRuleColor color) => color.ToString().ToLowerInvariant();

    private void CompileRules(ListLayout layout)
    {
        _rules = ListRuleSet.Compile(layout.Rules);
        // Only rule paths that FieldOf resolves are kept, so rules naming unknown fields add
        // nothing to the query columns.
        _rulePaths = _rules.Paths.Where(p => FieldOf(p) is not null).ToList();
    }

    /// <summary>
    /// Layout columns come first, then rule paths, then extra paths, deduplicated ignoring case and
    /// capped at 40, so extra paths are the first to be dropped. Needs a loaded layout.
    /// </summary>
    private List<string> QueryPaths() =>
    [
        .. _layout!.Columns.Select(c => c.Path).Concat(_rulePaths).Concat(ExtraPaths ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(40),
    ];

    /// <summary>
    /// True when some rule for this column changes the value format or adds a badge or an icon,
    /// comparing column names ignoring case.
    /// </summary>
    private bool HasRuleTemplate(string path) => _rules.Rules.Any(r =>
        SameColumn(r.Column, path) && (r.Format is not ListValueFormat.Text
            || r.Style?.Badge is not null || r.Style?.Icon is not (null or ListRuleIcon.None)));

    private static bool SameColumn(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Values are stored under the alias of their path; a missing key yields null rather than an
    /// error.
    /// </summary>
    private static object? RowValue(IDictionary<string, object?> row, string path) =>
        row.TryGetValue(ListRow.Alias(path), out var value) ? value : null;

    /// <summary>
    /// Rules are evaluated against the local clock at call time, so date-based results can change
    /// between renders.
    /// </summary>
    private ListRuleResult? Resolve(string? column, IDictionary<string, object?> row) =>
        _rules.Resolve(column, p => RowValue(row, p), DateTime.Now);

    private void OnRowDataBound(RowDataBoundEventArgs<ExpandoObject> args)
    {
        // A null column asks the rule set for row-level results, whose classes go on the whole
        // row.
        if (_rules.IsEmpty || args.Data is not { } row) return;
        if (Resolve(null, row) is { } result && Classes(result) is { Length: > 0 } classes)
            args.Row?.AddClass(classes);
    }

    private void OnQueryCellInfo(QueryCellInfoEventArgs<ExpandoObject> args)
    {
        if (_rules.IsEmpty || args.Data is not { } row) return;
        // Grid fields are aliases, so the alias is mapped back to its path; columns without a
        // mapping get no rule styling.
        if (args.Column?.Field is not { } alias || !_pathByAlias.TryGetValue(alias, out var path)) return;
        if (Resolve(path, row) is { } result && Classes(result) is { Length: > 0 } classes)
            args.Cell?.AddClass(classes);
    }

    private RenderFragment RuleCell(Column column, IDictionary<string, object?> row) => parameters =>
    {
        // Resolved each time the fragment renders rather than cached with the row.
        var result = Resolve(column.Path, row);
        if (result is null || (result.Format is not ListValueFormat.Text
            && result.Badge is null && result.Icon is ListRuleIcon.None))
        {
            LinkCell(column, row)(parameters);
            return;
        }

        Display(row!, column)(parameters);
    };

    /// <summary>
    /// Any icon not listed here, None included, gets the star glyph.
    /// </summary>
    private static string IconGlyph(ListRuleIcon icon) => icon switch
    {
        ListRuleIcon.Triangle => "⚠",
        ListRuleIcon.Cross => "✖",
        ListRuleIcon.Info => "ℹ",
        ListRuleIcon.Clock => "⏱",
        ListRuleIcon.Check => "✓",
        ListRuleIcon.Flag => "⚑",
        _ => "★",
    };

    private static string FormatValue(Column column, object? value, ListValueFormat format)
    {
        var culture = CultureInfo.CurrentCulture;
        // Null becomes an empty string. Currency and signed currency both use N2 with no currency
        // symbol, and Percent uses N4 without scaling, so 0.1234m shows as 0.1234 under an English
        // culture. A value whose type does not match the format, such as a string under Date,
        // falls back to the column's own display text.
        return value is null ? string.Empty : format switch
        {
            ListValueFormat.Date when value is DateTime d => d.ToString("d", culture),
            ListValueFormat.DateTime when value is DateTime d => d.ToString("g", culture),
            ListValueFormat.Time when value is DateTime d => d.ToString("t", culture),
            ListValueFormat.Currency when value is decimal n => n.ToString("N2", culture),
            ListValueFormat.SignedCurrency when value is decimal n => n.ToString("N2", culture),
            ListValueFormat.Percent when value is decimal n => n.ToString("N4", culture),
            _ => column.Display(value),
        };
    }
}
