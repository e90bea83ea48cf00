/*
 * Shows one customer's settlements (receivables and payables) as totals, a toolbar and a
 * selectable table, and lets the user settle or offset the rows they tick. OnParametersSetAsync
 * reads two permissions and then loads the list from the API. The render tree shows a loading
 * message, an empty message or the full view, depending on _settlements. Row checkboxes fill
 * _selected, and Chosen, CanPay, CanCompensate and Hint read it on each render. Settling goes
 * through a captured SettleManyDialog whose OnSettled callback clears the selection and reloads,
 * while compensation posts the selected ids and navigates to the created document.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Карточка расчётов с ОДНИМ покупателем шахматкой: его задолженность и его
/// исходящие, с позаказной расшифровкой.
/// </summary>
public class CustomerSettlements : PluginComponentBase
{
    /// <summary>
    /// Put into the load URL; every parameter set re-reads permissions and reloads for this id.
    /// </summary>
    [Parameter]
    public Guid CustomerId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Null until the first successful load and shown as the loading message; Overdue and Remaining
    /// dereference it with !, so they are only reached from BuildSummary, which runs only in the
    /// non-empty branch.
    /// </summary>
    private List<SettlementDto>? _settlements;
    /// <summary>
    /// Ids of ticked settlements; kept across reloads, but LoadAsync drops any id that is no longer
    /// listed with a positive Remaining.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it is set only after a first
    /// render.
    /// </summary>
    private SettleManyDialog _settleMany = null!;
    /// <summary>
    /// Allows the settle button and row checkboxes.
    /// </summary>
    private bool _canPay;
    /// <summary>
    /// Allows the compensation button and row checkboxes.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// True while the compensation request runs, keeping the compensation button disabled so it
    /// cannot be posted twice.
    /// </summary>
    private bool _busy;

    /// <summary>Просроченная задолженность покупателя.</summary>
    private decimal Overdue => _settlements!.Where(s => s.Kind == SettlementKind.Receivable && s.DaysOverdue > 0).Sum(s => s.Remaining);

    /// <summary>
    /// Sums Remaining over one kind, e.g. receivables with 100 and 50 left give 150.
    /// </summary>
    private decimal Remaining(SettlementKind kind) => _settlements!.Where(s => s.Kind == kind).Sum(s => s.Remaining);

    /// <summary>Выбранные в шахматке.</summary>
    private List<SettlementDto> Chosen => _settlements?.Where(s => _selected.Contains(s.Id)).ToList() ?? [];

    /// <summary>
    /// True only when something is chosen and every chosen row has the same kind, e.g. two
    /// receivables give true, one receivable with one payable give false.
    /// </summary>
    private bool CanPay { get { var c = Chosen; return c.Count > 0 && c.Select(s => s.Kind).Distinct().Count() == 1; } }
    /// <summary>
    /// Needs at least one receivable and at least one payable among the chosen rows, so it holds
    /// exactly in the mixed case that CanPay rejects.
    /// </summary>
    private bool CanCompensate => Chosen.Any(s => s.Kind == SettlementKind.Receivable) && Chosen.Any(s => s.Kind == SettlementKind.Payable);
    /// <summary>
    /// With nothing chosen it shows the selection prompt; otherwise the count with the receivable
    /// and payable remainders of the chosen rows, formatted N2.
    /// </summary>
    private string Hint => Chosen.Count == 0 ? L["Finance.Card.SelectHint"] : L["Finance.Card.Selected", Chosen.Count, Chosen.Where(s => s.Kind == SettlementKind.Receivable).Sum(s => s.Remaining).ToString("N2"), Chosen.Where(s => s.Kind == SettlementKind.Payable).Sum(s => s.Remaining).ToString("N2")];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null means not loaded yet, an empty list means the customer has no settlements.
        if (_settlements is null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Common.Loading"].Value);
            builder.CloseElement();
        }
        else if (_settlements.Count == 0)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "app-message");
            builder.AddContent(5, L["Finance.Settlement.NoneForCustomer"].Value);
            builder.CloseElement();
        }
        else
        {
            BuildSummary(builder);
            // The toolbar only holds actions, so it is omitted when the user has neither
            // permission.
            if (_canPay || _canManage)
                BuildToolbar(builder);
            BuildTable(builder);
        }

        // Rendered outside the three branches so the dialog exists and its reference is captured
        // in every state.
        builder.OpenComponent<SettleManyDialog>(6);
        builder.AddComponentParameter(7, "AllowOneOperation", true);
        builder.AddComponentParameter(8, "OnSettled", EventCallback.Factory.Create(this, AfterSettledAsync));
        builder.AddComponentReferenceCapture(9, value => _settleMany = (SettleManyDialog)value);
        builder.CloseComponent();
    }

    private void BuildSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "app-label");
        builder.AddContent(5, L["Finance.Card.Receivables"].Value);
        builder.CloseElement();
        builder.OpenElement(6, "strong");
        builder.AddContent(7, Remaining(SettlementKind.Receivable).ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "app-label");
        builder.AddContent(11, L["Finance.Card.Overdue"].Value);
        builder.CloseElement();
        builder.OpenElement(12, "span");
        // The overdue figure gets the error class only when it is above zero.
        builder.AddAttribute(13, "class", Overdue > 0 ? "app-error" : "");
        builder.AddContent(14, Overdue.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "app-label");
        builder.AddContent(18, L["Finance.Card.Payables"].Value);
        builder.CloseElement();
        builder.AddContent(19, Remaining(SettlementKind.Payable).ToString("N2"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-toolbar");

        // The button stays visible but disabled when the choice is empty or mixes kinds, and only
        // then carries the hint tooltip.
        if (_canPay)
        {
            builder.OpenComponent<SfButton>(2);
            builder.AddComponentParameter(3, "Disabled", !CanPay);
            builder.AddComponentParameter(4, "title", CanPay ? null : L["Finance.SettleMany.OneKindHint"].Value);
            builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SettleAsync));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, L["Finance.SettleMany.Open"].Value)));
            builder.CloseComponent();
        }

        // Compensation also requires the "finance.compensation" document type to be enabled,
        // besides the manage permission.
        if (_canManage && DocumentTypes.IsEnabled("finance.compensation"))
        {
            builder.OpenComponent<SfButton>(8);
            builder.AddComponentParameter(9, "CssClass", "e-flat");
            builder.AddComponentParameter(10, "Disabled", !CanCompensate || _busy);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CompensateAsync));
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, L["Finance.Compensation.Do"].Value)));
            builder.CloseComponent();
        }

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "app-message");
        builder.AddContent(16, Hint);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");

        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        builder.AddMarkupContent(4, "<th></th>");
        // Each header gets its own sequence number here; BuildHeader wraps its content in a
        // region, so its internal numbers 0–2 can repeat across calls.
        BuildHeader(builder, 5, "Common.Number", null);
        BuildHeader(builder, 6, "Finance.Settlement.Kind", null);
        BuildHeader(builder, 7, "Finance.Settlement.IssueDate", null);
        BuildHeader(builder, 8, "Finance.Settlement.DueDate", null);
        BuildHeader(builder, 9, "Finance.Settlement.Amount", "app-number");
        BuildHeader(builder, 10, "Finance.Settlement.Remaining", "app-number");
        BuildHeader(builder, 11, "Common.Status", null);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "tbody");
        // BuildRow starts its sequence numbers at 0 inside the tbody element.
        foreach (var s in _settlements!)
            BuildRow(builder, s);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder, int sequence, string key, string? cssClass)
    {
        // The region gives the th element its own sequence-number scope, nested under the caller's
        // number.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        if (cssClass is not null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, L[key].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildRow(RenderTreeBuilder builder, SettlementDto s)
    {
        builder.OpenElement(0, "tr");
        // Fully settled rows get the inactive style.
        builder.AddAttribute(1, "class", s.Status == SettlementStatus.Settled ? "app-inactive" : "");

        builder.OpenElement(2, "td");
        // Only rows with something left to pay are selectable, matching the pruning in LoadAsync,
        // and only for users with one of the two permissions.
        if (s.Remaining > 0 && (_canPay || _canManage))
        {
            builder.OpenComponent<SfCheckBox<bool>>(3);
            builder.AddComponentParameter(4, "Checked", _selected.Contains(s.Id));
            // The lambda captures this row's id, so ticking or unticking updates _selected for
            // that row.
            builder.AddComponentParameter(5, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool on) => Select(s.Id, on)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.OpenComponent<InternalLink>(7);
        builder.AddComponentParameter(8, "Href", $"finance/settlements/{s.Id}");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, s.Number)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "td");
        builder.AddContent(12, L.Enum(s.Kind));
        builder.CloseElement();

        builder.OpenElement(13, "td");
        builder.AddContent(14, s.IssueDate.ToString("d"));
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.AddContent(16, s.DueDate.ToString("d"));
        // A badge with the day count follows the due date only for overdue rows.
        if (s.DaysOverdue > 0)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "app-badge app-badge-danger");
            builder.AddContent(19, L["Finance.Settlement.OverdueDays", s.DaysOverdue].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "td");
        builder.AddAttribute(21, "class", "app-number");
        builder.AddContent(22, s.Amount.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(23, "td");
        builder.AddAttribute(24, "class", "app-number");
        builder.AddContent(25, s.Remaining.ToString("N2"));
        // The currency remainder is shown under the base amount only when present and positive,
        // e.g. 250.00 followed by the currency code.
        if (s.CurrencyRemaining is decimal currencyRemaining && currencyRemaining > 0)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "app-message");
            builder.AddContent(28, currencyRemaining.ToString("N2"));
            builder.AddContent(29, " ");
            builder.AddContent(30, s.Currency);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddContent(32, L.Enum(s.Status));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Permissions are awaited before LoadAsync, so the first render with data already knows
        // which controls to show.
        _canPay = await HasPermissionAsync("finance.cash.operate");
        _canManage = await HasPermissionAsync("finance.settlements.manage");
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The assignment happens after the awaited request, so if the request throws, _settlements
        // keeps its previous value.
        await TryAsync(async () => _settlements = await Api.GetAsync<List<SettlementDto>>($"api/finance/settlements/customer/{CustomerId}"));
        // То, что стало уже погашенным или пропало из расчётов, не оставляет в выборе.
        _selected.RemoveWhere(id => _settlements?.Any(s => s.Id == id && s.Remaining > 0) != true);
    }

    /// <summary>
    /// Adds or removes the id according to the checkbox state.
    /// </summary>
    private void Select(Guid id, bool on) { if (on) _selected.Add(id); else _selected.Remove(id); }

    /// <summary>Погашение выбранных через общий диалог погашения.</summary>
    private Task SettleAsync() => _settleMany.OpenAsync([.. Chosen.Select(s => s.Id)]);

    /// <summary>После проведения выбор сбрасывается, а расчёты перечитываются.</summary>
    private async Task AfterSettledAsync()
    {
        // Cleared before reloading, since the settled rows would be pruned anyway and nothing else
        // should stay ticked.
        _selected.Clear();
        await LoadAsync();
    }

    private async Task CompensateAsync()
    {
        // Set before the request and reset in finally, so the button is enabled again even if the
        // call throws.
        _busy = true;
        try
        {
            CompensationResultDto? result = null;
            // Sends every id in _selected; the document is treated as created only when TryAsync
            // reports success and a result came back.
            if (await TryAsync(async () =>
                result = await Api.PostAsync<CompensationResultDto>("api/finance/settlements/compensate-many", new CompensateManyRequest { SettlementIds = _selected.ToList() })) && result is not null)
            {
                // A missing document number is shown as an empty string.
                Notifier.Success(L["Finance.Compensation.DoneDocument", result.Number ?? "", result.Amount.ToString("N2")]);
                // Cleared before leaving the card for the new compensation document.
                _selected.Clear();
                Navigation.NavigateTo($"finance/compensations/{result.Id}");
            }
        }
        finally
        {
            _busy = false;
        }
    }
}
