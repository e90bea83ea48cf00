/*
 * Shows one settlement with its dates, amounts, optional foreign-currency figures and allocation
 * lines. Depending on two permissions, it adds links to pay the remainder and a toolbar for
 * offsetting the settlement against an opposite one or deleting it. OnParametersSetAsync resolves
 * both permissions before LoadAsync, because LoadAsync reads _canManage to decide whether to fetch
 * offset candidates. CompensateAsync, DeleteAsync and UndoAsync call the API through TryAsync and
 * raise OnChanged when it reports success. Only UndoAsync reloads this view itself, and
 * CompensateAsync then navigates to the new compensation document.
 */
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Расчётный документ: даты, суммы, валюта, погашения,
/// переход к оплате, взаимозачёт и удаление.
/// </summary>
public class SettlementView : PluginComponentBase
{
    [Parameter, EditorRequired] public Guid SettlementId { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private SettlementDto? _settlement;
    private List<SettlementDto> _counterparts = [];
    private Guid? _counterpartId;
    private bool _canManage;
    private bool _canPay;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until LoadAsync has set a settlement, only a loading message is rendered.
        if (_settlement is null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Common.Loading"].Value);
            builder.CloseElement();
            return;
        }

        // Each section opens its own region, so sequence numbers 3–6 stay stable whether or not
        // the pay and manage sections are emitted.
        BuildSummary(builder, 3, _settlement);
        BuildAllocations(builder, 4, _settlement);
        // Pay links need the cash permission and a positive remainder.
        if (_canPay && _settlement.Remaining > 0)
            BuildPayLinks(builder, 5, _settlement);
        if (_canManage)
            BuildManageToolbar(builder, 6, _settlement);
    }

    private void BuildSummary(RenderTreeBuilder builder, int sequence, SettlementDto settlement)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");
        AddField(builder, 2, "Finance.Settlement.IssueDate", settlement.IssueDate.ToString("d"));
        AddField(builder, 3, "Finance.Settlement.DueDate", settlement.DueDate.ToString("d"));
        AddField(builder, 4, "Finance.Settlement.Amount", settlement.Amount.ToString("N2"));
        AddField(builder, 5, "Finance.Settlement.Remaining", settlement.Remaining.ToString("N2"), strong: true);
        // The currency block appears only for foreign-currency settlements; with a null Currency
        // the base amounts above are all that is shown.
        if (settlement.Currency is { } currency)
        {
            builder.OpenElement(6, "div");
            AddLabel(builder, 7, "Finance.Settlement.CurrencyAmount");
            builder.AddContent(8, settlement.CurrencyAmount?.ToString("N2"));
            builder.AddContent(9, " ");
            builder.AddContent(10, currency);
            builder.AddContent(11, " ");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "app-message");
            // The rate shows four to six decimals, e.g. 92.5 gives "(92.5000)" and 1.234567 gives
            // "(1.234567)"; a null rate leaves "()".
            builder.AddContent(14, $"({settlement.ExchangeRate?.ToString("0.0000##")})");
            builder.CloseElement();
            builder.CloseElement();

            AddField(builder, 15, "Finance.Settlement.CurrencyRemaining",
                $"{settlement.CurrencyRemaining?.ToString("N2")} {currency}", strong: true);

            // The total sums each allocation's difference, with null counted as zero. For example,
            // +12.30 and -2.30 net to 10.00, which is shown as "+10.00", while a net of exactly
            // zero hides the row.
            var exchangeDifference = settlement.Allocations.Sum(a => a.ExchangeDifference ?? 0);
            if (exchangeDifference != 0)
                AddField(builder, 16, "Finance.Settlement.ExchangeDifference",
                    exchangeDifference.ToString("+#,##0.00;-#,##0.00"));
        }
        if (settlement.Description is not null)
            AddField(builder, 17, "Finance.Settlement.Description", settlement.Description);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildAllocations(RenderTreeBuilder builder, int sequence, SettlementDto settlement)
    {
        builder.OpenRegion(sequence);
        // An empty allocation list gets a message instead of an empty table; the table starts at
        // sequence 3, so the two branches never share numbers.
        if (settlement.Allocations.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Finance.Settlement.NoAllocations"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "app-lines");
            builder.OpenElement(5, "thead");
            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "th");
            builder.AddContent(8, L["Common.Date"].Value);
            builder.CloseElement();
            builder.OpenElement(9, "th");
            builder.AddContent(10, L["Finance.Allocation.Counterpart"].Value);
            builder.CloseElement();
            builder.OpenElement(11, "th");
            builder.AddAttribute(12, "class", "app-number");
            builder.AddContent(13, L["Finance.Settlement.Amount"].Value);
            builder.CloseElement();
            // The unlabelled fourth header sits above the undo-button column.
            builder.AddMarkupContent(14, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "tbody");
            foreach (var allocation in settlement.Allocations)
                BuildAllocationRow(builder, 16, settlement, allocation);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void BuildAllocationRow(RenderTreeBuilder builder, int sequence, SettlementDto settlement, AllocationDto allocation)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddContent(2, allocation.Date.ToString("d"));
        builder.CloseElement();

        builder.OpenElement(3, "td");
        // A null counterpart number renders as blank text.
        builder.AddContent(4, allocation.CounterpartNumber ?? "");
        // An allocation that came from a compensation also links to that compensation document,
        // after a dot separator.
        if (allocation.CompensationId is { } compensationId)
        {
            builder.AddMarkupContent(5, "<span> · </span>");
            builder.OpenComponent<InternalLink>(6);
            builder.AddComponentParameter(7, "Href", $"finance/compensations/{compensationId}");
            builder.AddComponentParameter(8, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, allocation.CompensationNumber)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(9, "td");
        builder.AddAttribute(10, "class", "app-number");
        // The paid amount is preferred when present, else the allocated amount. A currency amount
        // below it uses the settlement's currency code, and a nonzero exchange difference is
        // appended with an explicit sign.
        builder.AddContent(11, (allocation.PaidAmount ?? allocation.Amount).ToString("N2"));
        if (allocation.CurrencyAmount is { } currencyAmount)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "app-message");
            builder.AddContent(14, currencyAmount.ToString("N2"));
            builder.AddContent(15, " ");
            builder.AddContent(16, settlement.Currency);
            if (allocation.ExchangeDifference is { } difference && difference != 0)
            {
                builder.OpenElement(17, "span");
                builder.AddMarkupContent(18, " · ");
                builder.AddContent(19, difference.ToString("+#,##0.00;-#,##0.00"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "td");
        // Undo is offered only to managers, and only for allocations that are neither locked nor
        // produced by a compensation.
        if (_canManage && !allocation.Locked && allocation.CompensationId is null)
            AddButton(builder, 21, "e-small e-flat",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoAsync(allocation.Id)),
                "Finance.Allocation.Undo");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildPayLinks(RenderTreeBuilder builder, int sequence, SettlementDto settlement)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-toolbar");
        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "e-btn e-small");
        builder.AddAttribute(4, "href", $"finance/cash?settlement={settlement.Id}");
        builder.AddContent(5, L["Finance.Settlement.PayCash"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "a");
        builder.AddAttribute(8, "class", "e-btn e-small e-flat");
        builder.AddAttribute(9, "href", $"finance/bank?settlement={settlement.Id}");
        builder.AddContent(10, L["Finance.Settlement.PayBank"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildManageToolbar(RenderTreeBuilder builder, int sequence, SettlementDto settlement)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-toolbar");
        // The offset controls need an unpaid remainder and at least one candidate; LoadAsync fills
        // _counterparts only for managers.
        if (settlement.Remaining > 0 && _counterparts.Count > 0)
        {
            builder.OpenComponent<SfDropDownList<Guid?, SettlementDto>>(2);
            builder.AddComponentParameter(3, "DataSource", _counterparts);
            builder.AddComponentParameter(4, "Width", "320px");
            builder.AddComponentParameter(5, "Placeholder", L["Finance.Compensation.Choose"].Value);
            // Value, ValueChanged and ValueExpression together bind the dropdown to
            // _counterpartId; storing the chosen Id enables the offset button on the next render.
            builder.AddComponentParameter(6, "Value", _counterpartId);
            builder.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<Guid?>(this, value => _counterpartId = value));
            builder.AddComponentParameter(8, "ValueExpression",
                (Expression<Func<Guid?>>)(() => _counterpartId));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(0);
                // Each candidate's Id becomes the dropdown value and its Number the text shown.
                fields.AddComponentParameter(1, "Value", "Id");
                fields.AddComponentParameter(2, "Text", "Number");
                fields.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\n");
            builder.OpenComponent<SfButton>(11);
            // The button stays disabled until a counterpart is chosen, which CompensateAsync
            // relies on when it dereferences _counterpartId.
            builder.AddComponentParameter(12, "Disabled", _counterpartId is null);
            builder.AddComponentParameter(13, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, CompensateAsync));
            builder.AddComponentParameter(14, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, L["Finance.Compensation.Do"].Value)));
            builder.CloseComponent();
        }
        // Delete is offered only for manually entered settlements that have no allocations.
        if (settlement.Source == SettlementSource.Manual && settlement.Allocations.Count == 0)
            AddButton(builder, 15, "e-flat",
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync),
                "Common.Delete");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a localized label followed by the value; strong wraps the value for emphasis, as
    /// used for the remaining amounts.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, int sequence, string labelKey, string? value, bool strong = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        AddLabel(builder, 1, labelKey);
        if (strong)
        {
            builder.OpenElement(2, "strong");
            builder.AddContent(3, value);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(4, value);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddLabel(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, L[key].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass,
        EventCallback<MouseEventArgs> onClick, string textKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        builder.AddComponentParameter(1, "CssClass", cssClass);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, L[textKey].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Both flags must be set before LoadAsync runs, since it filters candidates by _canManage.
        _canManage = await HasPermissionAsync("finance.settlements.manage");
        _canPay = await HasPermissionAsync("finance.cash.operate");
        await LoadAsync();
    }

    private Task LoadAsync() => TryAsync(async () =>
    {
        _settlement = await Api.GetAsync<SettlementDto>($"api/finance/settlements/{SettlementId}");
        // Candidates are the same customer's settlements of a different Kind with Remaining above
        // zero. They are kept only when neither this settlement nor the candidate has a currency,
        // so a foreign-currency settlement, a settlement without a customer, or a non-manager all
        // get an empty list.
        _counterparts = _canManage && _settlement.CustomerId is { } customer
            ? [.. (await Api.GetAsync<List<SettlementDto>>($"api/finance/settlements/customer/{customer}"))
                .Where(c => c.Kind != _settlement.Kind && c.Remaining > 0
                    && c.Currency is null && _settlement.Currency is null)]
            : [];
        // The selection is cleared on every load, so an id from the previous candidate list is not
        // kept.
        _counterpartId = null;
    });

    /// <summary>Взаимозачёт этого расчёта с выбранным встречным.</summary>
    private async Task CompensateAsync()
    {
        // Дебиторская и кредиторская стороны берутся из пары по виду расчёта.
        var receivable = _settlement!.Kind == SettlementKind.Receivable
            ? _settlement.Id : _counterpartId!.Value;
        // For example, if this settlement is Payable and counterpart X is chosen, ReceivableId is
        // X and PayableId is this settlement's Id.
        var payable = _settlement.Kind == SettlementKind.Payable
            ? _settlement.Id : _counterpartId!.Value;
        CompensationResultDto? result = null;
        // result is assigned inside the lambda. Notifying, raising OnChanged and navigating happen
        // only when TryAsync returns true and a result came back.
        if (await TryAsync(async () => result = await Api.PostAsync<CompensationResultDto>(
            "api/finance/settlements/compensate",
            new CompensationRequest { ReceivableId = receivable, PayableId = payable })) && result is not null)
        {
            // The message receives the compensation number, blank when null, and its amount in N2.
            Notifier.Success(L["Finance.Compensation.DoneDocument", result.Number ?? "", result.Amount.ToString("N2")]);
            await OnChanged.InvokeAsync();
            Navigation.NavigateTo($"finance/compensations/{result.Id}");
        }
    }

    /// <summary>Удаление расчёта.</summary>
    private async Task DeleteAsync()
    {
        // After a successful delete only OnChanged is raised; this view is not reloaded here, and
        // its response is left to the parent.
        if (await TryAsync(() => Api.DeleteAsync($"api/finance/settlements/{SettlementId}"),
            "Common.Deleted"))
            await OnChanged.InvokeAsync();
    }

    /// <summary>Отмена погашения; после неё расчёт загружается заново.</summary>
    private async Task UndoAsync(Guid allocationId)
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/finance/allocations/{allocationId}"),
            "Finance.Allocation.Undone"))
        {
            // The view reloads before notifying the parent, so the remainder, allocation rows and
            // offset candidates reflect the undone allocation.
            await LoadAsync();
            await OnChanged.InvokeAsync();
        }
    }
}
