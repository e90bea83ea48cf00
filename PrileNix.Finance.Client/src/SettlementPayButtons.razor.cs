/*
 * Loads a settlement when the user holds the cash-operation permission and, if anything is still
 * unpaid, renders the remaining amount with two buttons that navigate to the cash or bank payment
 * page for it. OnParametersSetAsync rechecks the permission and refetches the settlement on every
 * parameter set. BuildRenderTree renders nothing until both the permission and a positive
 * remainder are present. Pay reads the loaded settlement's Id, so the buttons exist only while a
 * settlement is loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Остаток расчёта и кнопки перехода к оплате в кассу или через банк.
/// Ничего не рисует, если расчёт закрыт целиком или нет права на оплату.
/// </summary>
public class SettlementPayButtons : PluginComponentBase
{
    [Parameter] public Guid? SettlementId { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private SettlementDto? _settlement;
    private bool _canPay;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The pattern needs a loaded settlement with Remaining above zero; a Remaining of 0 or
        // less hides the whole block.
        if (_settlement is not { Remaining: > 0 } settlement || !_canPay) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-toolbar");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "app-message");
        builder.AddContent(4, L["Finance.Settlement.Remaining"].Value);
        builder.AddContent(5, ": ");
        builder.OpenElement(6, "strong");
        // A foreign-currency remainder is shown with its code, e.g. 1234.5 and "USD" give
        // "1,234.50 USD" under an English culture; otherwise the base Remaining is shown in N2.
        builder.AddContent(7, settlement.CurrencyRemaining is { } currencyRemaining
            ? $"{currencyRemaining:N2} {settlement.Currency}"
            : settlement.Remaining.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        AddPayButton(builder, 9, "cash", "e-small e-primary", "Finance.Settlement.PayCash");
        builder.AddMarkupContent(10, "\n");
        AddPayButton(builder, 11, "bank", "e-small", "Finance.Settlement.PayBank");
        builder.CloseElement();
    }

    private void AddPayButton(RenderTreeBuilder builder, int sequence, string register, string cssClass, string textKey)
    {
        // The region gives each button its own sequence numbering, so both calls can reuse 0–3
        // inside without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        builder.AddComponentParameter(1, "CssClass", cssClass);
        builder.AddComponentParameter(2, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Pay(register)));
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, L[textKey].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnParametersSetAsync()
    {
        _canPay = await HasPermissionAsync("finance.cash.operate");
        // Cleared before the permission check, so a lost permission or a new id never leaves the
        // previous settlement on screen.
        _settlement = null;
        if (!_canPay) return;
        try
        {
            // A null SettlementId leaves nothing to render, and an ApiException ends the same way.
            _settlement = SettlementId is { } id
                ? await Api.GetAsync<SettlementDto>($"api/finance/settlements/{id}")
                : null;
        }
        catch (ApiException)
        {
            _settlement = null;
        }
    }

    private void Pay(string register) =>
        Navigation.NavigateTo($"finance/{register}?settlement={_settlement!.Id}");
}
