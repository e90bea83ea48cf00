/*
 * Drives a settlement list: it builds a composite grid filter from the chosen kind, scope tab and
 * optional customer, loads a matching summary from the finance API, and wires ribbon actions for
 * creating and settling entries. SetAsync is the entry point for changing kind or scope; it
 * rebuilds _filter and reloads the summary. RefreshAsync reloads both summary and grid after
 * changes from the detail view, the new-entry dialog or a batch settle. A shared ListSelection
 * supplies ids to the batch settle dialog and rows to SelectedRemaining.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Receivables / payables list with scope tabs and the batch "Settle selected" ribbon action.
/// Also used inline on a customer page ([CustomerId] set): scoped to that counterparty.
/// </summary>
public partial class SettlementList : PluginComponentBase
{
    /// <summary>
    /// Scope tab values matched literally in SetAsync; "All" adds no status filter.
    /// </summary>
    private static readonly string[] Scopes = ["All", "Unsettled", "Overdue"];

    private bool _settleOpen;
    private ListSelection? _selection;
    private SettleManyDialog? _settleMany;

    [Parameter] public Guid? CustomerId { get; set; }
    private ConfigurableGrid? _grid;

    private IReadOnlyList<RibbonAction> _ribbon = [];
    private SettlementKind _kind;
    private string _scope = "Unsettled";
    private ListFilter? _filter;
    private SettlementSummaryDto? _summary;
    private bool _canManage;

    // New
    private bool _newOpen;
    private SaveSettlementRequest _model = new();
    private List<CustomerDto> _customers = [];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _selection = new ListSelection();
        // InvokeAsync re-renders on the component's dispatcher, so selection changes raised from
        // elsewhere still refresh the ribbon's Enabled state.
        _selection.Changed += () => InvokeAsync(StateHasChanged);

        RibbonAction settleMany = new()
        {
            Key = "finance.settlement.settle-many",
            LabelKey = "Finance.SettleMany.Open",
            Icon = "e-icons e-check",
            Group = "process",
            Permission = "finance.cash.operate",
            Enabled = () => _selection is { Count: > 0 },
            DisabledHintKey = "Finance.SettleMany.SelectHint",
            Run = () => _settleMany!.OpenAsync(_selection!.Ids),
        };

        // On a customer page the ribbon has three actions, adding a single-settle action that only
        // opens its dialog; otherwise it has just New and Settle selected.
        _ribbon = CustomerId is not null
            ? [RibbonAction.Create("finance.settlement.new", "Finance.Settlement.New", OpenNewAsync, "finance.settlements.manage"),
               settleMany,
               new RibbonAction { Key = "finance.settlement.settle", LabelKey = "Finance.Settlement.Settle", Icon = "e-icons e-check", Group = "process", Permission = "finance.cash.operate", Run = () => { _settleOpen = true; return Task.CompletedTask; } }]
            : [RibbonAction.Create("finance.settlement.new", "Finance.Settlement.New", OpenNewAsync, "finance.settlements.manage"),
               settleMany];
    }

    protected override async Task OnInitializedAsync()
    {
        _canManage = await HasPermissionAsync("finance.settlements.manage");
        // Passing the current values means the selection is not cleared on first load.
        await SetAsync(_kind, _scope);
    }

    /// <summary>Remaining amount of the selected (open) rows — what one settled push would move.</summary>
    private decimal SelectedRemaining => _selection is null ? 0m : _selection.Rows.Sum(r =>
        r["Remaining"] switch
        {
            decimal d => d,
            double d => (decimal)d,
            long l => l,
            int i => i,
            System.Text.Json.JsonElement e when e.ValueKind == System.Text.Json.JsonValueKind.Number => e.GetDecimal(),
            var o => decimal.TryParse(o?.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m,
        });

    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenComponent<SettlementView>(0);
        builder.AddComponentParameter(1, "SettlementId", row.Id);
        // A change made inside the detail view reloads both the summary and the grid.
        builder.AddComponentParameter(2, "OnChanged", EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
    };

    private async Task SetAsync(SettlementKind kind, string scope)
    {
        // the selection holds row ids, and a selected row might not be on the other
        // kind's or scope's page — never batch-settle what the user can't see.
        if (kind != _kind || scope != _scope) _selection?.Clear();
        _kind = kind;
        _scope = scope;

        // For example, scope "Overdue" yields Kind equal, Status not Settled, and DaysOverdue
        // greater than 0, all combined with "and".
        List<ListFilter> parts =
        [
            new ListFilter { Path = "Kind", Operator = "equal", Value = kind.ToString() },
        ];
        if (scope != "All")
            parts.Add(new ListFilter { Path = "Status", Operator = "notequal", Value = nameof(SettlementStatus.Settled) });
        if (scope == "Overdue")
            parts.Add(new ListFilter { Path = "DaysOverdue", Operator = "greaterthan", Value = "0" });
        var customer = ListFilters.OfCustomer(CustomerId);
        if (customer is not null) parts.Add(customer);

        _filter = new ListFilter { Logic = "and", Children = parts };
        await LoadSummaryAsync();
    }

    /// <summary>
    /// The summary query mirrors the grid filter's kind, scope and customer, so the totals match
    /// the listed rows.
    /// </summary>
    private async Task LoadSummaryAsync() => await TryAsync(async () =>
        _summary = await Api.GetAsync<SettlementSummaryDto>($"api/finance/settlements/summary?kind={_kind}&scope={_scope}{(CustomerId is Guid id ? $"&customerId={id}" : "")}"));

    private async Task AfterSettledAsync()
    {
        _selection?.Clear();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        await LoadSummaryAsync();
        // Requires _grid to be assigned from the markup before this runs.
        await _grid!.RefreshAsync();
    }

    private async Task OpenNewAsync()
    {
        await TryAsync(async () =>
        {
            var customers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
            // Only active customers are offered for a new settlement.
            _customers = customers.Where(c => c.IsActive).ToList();
        });
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Defaults follow the current tab's kind and any page customer; the due date is 14 days
        // after today, so an issue date of the 10th gives a due date of the 24th.
        _model = new SaveSettlementRequest { Kind = _kind, IssueDate = today, DueDate = today.AddDays(14), CustomerId = CustomerId };
        _newOpen = true;
    }

    private async Task SaveNewAsync()
    {
        // The dialog closes and the list reloads only when TryAsync reports success.
        if (await TryAsync(() => Api.PostAsync<CreatedResponse>("api/finance/settlements", _model), "Common.Saved"))
        {
            _newOpen = false;
            await RefreshAsync();
        }
    }
}
