/*
 * Holds one part of a configurable list grid: the injected services, shared static grid settings,
 * a column record that turns a list field's type into the grid's column type, format, alignment
 * and cell text, and the draft state for rules, actions, panels and positions. Layout import reads
 * an uploaded JSON file and sends it to the server to be checked. The checked layout then goes to
 * LoadDraft, so an import only changes the draft.
 */
using System.Text.Json;
using System.Globalization;
using PrileNix.Contracts;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Popups;

namespace PrileNix.Contracts.Client.Lists;

public partial class ConfigurableGrid : PluginComponentBase
{
    /// <summary>
    /// Goes into the API route used by the layout check, so it must be set before any import.
    /// </summary>
    [Parameter, EditorRequired] public string ListKey { get; set; } = "";
    [Inject] private IWorkContext WorkContext { get; set; } = default!;
    [Inject] private IListAppearance Appearance { get; set; } = default!;
    [Inject] private IEnumerable<ListToolDefinition> RegisteredTools { get; set; } = default!;
    [Inject] private IEnumerable<ListActionDefinition> RegisteredActions { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private INavigationTrail Trail { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public string ActionsWidth { get; set; } = "150";

    /// <summary>
    /// Page sizes become invariant-culture strings for the pager, so a size of 25 is always "25"
    /// whatever the user's culture.
    /// </summary>
    private static readonly string[] PageSizes =
        [.. ListLimits.PageSizes.Select(p => p.ToString(CultureInfo.InvariantCulture))];
    /// <summary>
    /// Copies the API serializer options and adds indentation for exported layouts.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJson = new(ApiJson.Options) { WriteIndented = true };
    private static readonly IReadOnlyDictionary<string, object> NoAttributes = new Dictionary<string, object>();
    /// <summary>
    /// Shared attribute set that makes a column's filter match with Contains.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> ContainsFilter =
        new Dictionary<string, object> { ["FilterSettings"] = new FilterSettings { Operator = Operator.Contains } };

    private sealed partial record Column(string Path, string Alias, string Header, ListFieldDto Field, int? WidthValue)
    {
        /// <summary>
        /// Null when no width is set; otherwise formatted invariantly, so 120 becomes "120".
        /// </summary>
        public string? Width => WidthValue?.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Any field type not listed, including text, falls back to a string column.
        /// </summary>
        public ColumnType ColumnType => Field.Type switch
        {
            ListFieldType.Number => ColumnType.Double,
            ListFieldType.Date => ColumnType.DateTime,
            ListFieldType.Boolean => ColumnType.Boolean,
            _ => ColumnType.String
        };

        /// <summary>
        /// For date fields only the format "d" is checked: it gives the short date alone, and any
        /// other value, including null, gives the short date plus the short time.
        /// </summary>
        public string? Format => Field.Type switch
        {
            ListFieldType.Number => Field.Format ?? "N2",
            ListFieldType.Date => Field.Format == "d"
                ? CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern
                : CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                  CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
            _ => null
        };

        public TextAlign Align => Field.Type is ListFieldType.Number
            ? TextAlign.Right
            : TextAlign.Left;

        /// <summary>
        /// Only decimal values get numeric formatting (1234.5 with N2 in en-US shows "1,234.50").
        /// DateTime values use Format. True shows a check mark and false shows nothing. Any other
        /// type uses its own ToString().
        /// </summary>
        public string Display(object? value) => value switch
        {
            null => "",
            decimal n => n.ToString(Field.Format ?? "N2", CultureInfo.CurrentCulture),
            DateTime d => d.ToString(Format!, CultureInfo.CurrentCulture),
            bool b => b ? "✓" : "",
            _ => value.ToString() ?? ""
        };
    }

    /// <summary>
    /// Starts from the rule set compiled from null, so the field is never null before rules load.
    /// </summary>
    private ListRuleSet _rules = ListRuleSet.Compile(null);
    private List<string> _rulePaths = [];
    private List<ListRule> _rulesDraft = [];
    private IReadOnlyList<ListAction<ListRow>> _actions = [];
    private List<ActionDraft> _actionDraft = [];
    private bool _rowColumnDraft = true;
    private IReadOnlyList<RibbonAction> _ribbonActions = [];
    private string[] _groupAliases = [];
    private List<string> _lastGroup = [];
    private List<string> _panelDraft = [];
    private List<PositionOption> _positionOptions = [];
    private string _positionDraft = "";

    /// <summary>A selectable panel position.</summary>
    private sealed record PositionOption(string Value, string Text);

    /// <summary>One saved grid filter.</summary>
    private sealed record SavedFilter(string Field, Operator Operator, string Value);
    /// <summary>The grid's persisted state — the columns live in the layout.</summary>
    private sealed record GridState(List<ListSort> Sort, int PageSize, int Page,
        List<SavedFilter> Filters, int Scroll = 0, List<string>? Group = null);
    /// <summary>An action's draft state — key and chosen shape.</summary>
    private sealed record ActionDraft(string Key, ActionChoice Choice);

    private List<Column> _columns = [];
    /// <summary>
    /// Maps each column alias back to its field path.
    /// </summary>
    private Dictionary<string, string> _pathByAlias = [];
    private List<ListLayoutColumn> _draft = [];
    private List<ListSort> _lastSort = [];
    private IReadOnlyList<ListToolDefinition> _tools = [];

    /// <summary>
    /// Refuses a panel already in the draft under any casing, so "Notes" is refused when "notes" is
    /// present. Otherwise it allows special panel names, or paths that FieldOf resolves to a field.
    /// </summary>
    private bool CanAddPanel(string p)
        => !_panelDraft.Contains(p, StringComparer.OrdinalIgnoreCase)
            && (ListPanel.IsSpecial(p) || FieldOf(p) is not null);

    private PositionOption ToPositionOption(string p) => new(p, PanelLabel(p));

    /// <summary>Imports a column layout from an uploaded JSON file and has the server check it.</summary>
    private async Task ImportAsync(InputFileChangeEventArgs args)
    {
        ListLayout? layout;
        try
        {
            // The read is capped at 262144 bytes. A larger file fails while reading, and the catch
            // below handles it.
            await using var stream = args.File.OpenReadStream(262144);
            layout = await JsonSerializer.DeserializeAsync<ListLayout>(stream, ApiJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            // Malformed JSON and read failures are treated like a file without columns, so both
            // give the same error message.
            layout = null;
        }

        // A JSON literal null also ends up here. The method returns before any server call.
        if (layout?.Columns is null)
        {
            Notifier.Error(L["Lists.ImportInvalid"]);
            return;
        }

        await TryAsync(async () =>
        {
            // The server's checked layout, not the uploaded one, is what gets loaded into the
            // draft.
            var check = await Api.PostAsync<ListLayoutCheckResponse>($"api/lists/{ListKey}/layouts/check", layout);
            LoadDraft(check.Layout);
            Notifier.Success(L["Lists.Imported"]);
            // The success notice comes first. Then any paths the server dropped are listed, joined
            // with ", ", for example "a.b, c".
            if (check.RemovedPaths.Count > 0)
            {
                Notifier.Error(L["Lists.ImportRemoved", string.Join(", ", check.RemovedPaths)]);
            }
        });
    }
}
