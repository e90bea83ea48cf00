/*
 * Runs the reservation actions of a sales order from two dialogs this component renders itself.
 * ConfirmAsync and ExtendAsync fill the shared confirm state and set _confirmId, and SubmitAsync
 * then posts to either the extend or the confirm endpoint, depending on _extending. ReleaseAsync
 * and CompleteAsync post at once, with no dialog. A confirm, extend or complete result that lists
 * shortages is kept in _result for the shortage table; otherwise a success toast is shown. Each
 * successful call raises OnChanged, and each dialog's close handler clears the field that feeds
 * it.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Popups;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// The reservation actions of an order: confirming, extending, releasing and completing a hold, plus the
/// shortage panel a rejected hold opens.
/// </summary>
public partial class ReservationDialogs : PluginComponentBase
{
    /// <summary>
    /// Read from the local clock on every access, so a component left open past midnight still
    /// compares against the current day.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    
    /// <summary>
    /// Order the confirm dialog acts on; null means no pending confirm or extend.
    /// </summary>
    private Guid? _confirmId;
    /// <summary>
    /// Chooses the extend endpoint and texts over the confirm ones for the same dialog.
    /// </summary>
    private bool _extending;
    private ReservationMode _mode;
    private DateOnly? _until;
    /// <summary>
    /// True while a submit request is in flight; it disables the primary button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last result that had shortages; the shortage dialog renders its lines.
    /// </summary>
    private OrderReservationDto? _result;
    /// <summary>
    /// Reservation defaults, fetched at most once per component instance through the ??= below.
    /// </summary>
    private ReservationDefaultsDto? _defaults;

    /// <summary>Raised after confirming, releasing or extending a hold, so the list refreshes.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Opens the confirm dialog for one order.</summary>
    public async Task ConfirmAsync(Guid orderId)
    {
        // The ??= skips the request once defaults are cached; if the request throws, nothing is
        // assigned, so the next open tries again.
        await TryAsync(async () => _defaults ??= await Api.GetAsync<ReservationDefaultsDto>("api/sales/orders/reservation-defaults"), null);

        _extending = false;
        // Without defaults the dialog starts as an indefinite hold with no date.
        _mode = _defaults?.Mode ?? ReservationMode.Indefinite;
        _until = _defaults?.Until;
        _confirmId = orderId;
        StateHasChanged();
    }

    /// <summary>Opens the confirm dialog for an already-held order, prefilled with what it holds.</summary>
    public async Task ExtendAsync(Guid orderId, DateOnly? current)
    {
        await TryAsync(async () => _defaults ??= await Api.GetAsync<ReservationDefaultsDto>("api/sales/orders/reservation-defaults"), null);

        _extending = true;
        // Extending always starts in Until mode; the user can still pick Indefinite.
        _mode = ReservationMode.Until;
        // A current date from today onward is kept, while an older or missing one falls back to
        // the default. With today the 10th, a current 12th stays the 12th, but a current 8th
        // becomes the default Until, which may itself be null.
        _until = current is { } c && c >= Today ? c : _defaults?.Until;
        _confirmId = orderId;
        StateHasChanged();
    }

    /// <summary>Releases an order's hold.</summary>
    public async Task ReleaseAsync(Guid orderId)
    {
        // The success key is handed to TryAsync here rather than to Show, so a release never opens
        // the shortage panel.
        if (await TryAsync(() => Api.PostAsync<OrderReservationDto>(
                $"api/sales/orders/{orderId}/reservation/release", new ReleaseReservationRequest()), "Sales.Reservation.Released"))
            await OnChanged.InvokeAsync();
    }

    /// <summary>Completes an order's hold.</summary>
    public async Task CompleteAsync(Guid orderId)
    {
        // Assigned inside the lambda so the response survives past TryAsync, which only reports
        // success.
        OrderReservationDto? result = null;
        if (await TryAsync(
                async () => result = await Api.PostAsync<OrderReservationDto>(
                    $"api/sales/orders/{orderId}/reservation/complete", null), null))
        {
            // Reached only when TryAsync reports success, which is when the lambda's assignment of
            // result took place.
            Show(result, "Sales.Reservation.Completed");
            await OnChanged.InvokeAsync();
        }
    }

    private async Task SubmitAsync()
    {
        // Guards a click that arrives after the dialog was cancelled or closed.
        if (_confirmId is not { } id) return;
        _busy = true;

        OrderReservationDto? result = null;
        // Until is sent only in Until mode; Indefinite sends null even when a date is still held
        // from an earlier choice.
        var ok = _extending
            ? await TryAsync(async () => result = await Api.PostAsync<OrderReservationDto>(
                $"api/sales/orders/{id}/reservation/extend",
                new ExtendReservationRequest { Until = _mode == ReservationMode.Until ? _until : null }), null)
            : await TryAsync(async () => result = await Api.PostAsync<OrderReservationDto>(
                $"api/sales/orders/{id}/confirm", new ConfirmSalesOrderRequest { Mode = _mode, Until = _mode == ReservationMode.Until ? _until : null }), null);

        // Reset before the success check, so a failed request re-enables the button and leaves the
        // dialog open with its inputs intact.
        _busy = false;
        if (!ok) return;

        // Clearing the id ends the confirm step before any shortage panel takes over.
        _confirmId = null;
        Show(result, _extending ? "Sales.Reservation.Extended" : "Sales.Order.Confirmed");
        await OnChanged.InvokeAsync();
    }

    /// <summary>Opens the shortage panel when some line could not be held, otherwise shows a success toast.</summary>
    private void Show(OrderReservationDto? result, string? successKey)
    {
        // Shortages win over the toast: a result with even one shortage line is stored for the
        // panel, and no success message appears.
        if (result!.Shortages.Count > 0)
        {
            _result = result;
            return;
        }

        // Every caller in this class passes a key whenever a result reaches this point.
        Notifier.Success(L[successKey!]);
    }

    /// <summary>
    /// Covers closes made outside the footer buttons, so a later submit cannot reuse the old order
    /// id.
    /// </summary>
    private void OnConfirmVisibleChanged(bool visible)
    {
        if (!visible)
            _confirmId = null;
    }

    /// <summary>
    /// Sequence numbers are fixed constants per frame, as Blazor's diffing expects; each fragment
    /// restarts its own numbering.
    /// </summary>
    private void RenderConfirmDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogTemplates>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
            header.AddContent(0, (string)L[_extending ? "Sales.Reservation.Extend" : "Sales.Order.Confirm"])));
        builder.AddAttribute(2, "Content", (RenderFragment)(content =>
        {
            content.OpenElement(0, "p");
            content.AddAttribute(1, "class", "app-message");
            content.AddContent(2, (string)L[_extending ? "Sales.Reservation.ExtendHint" : "Sales.Reservation.ConfirmHint"]);
            content.CloseElement();

            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "app-field");
            // Both radio buttons share the Name reservation-mode and receive the same Checked
            // text, so only the one whose Value matches _mode.ToString() shows as checked.
            content.OpenComponent<SfRadioButton<string>>(5);
            content.AddComponentParameter(6, "Label", (string)L["Enum.ReservationMode.Indefinite"]);
            content.AddComponentParameter(7, "Name", "reservation-mode");
            content.AddComponentParameter(8, "Value", "Indefinite");
            content.AddComponentParameter(9, "Checked", _mode.ToString());
            content.AddComponentParameter(10, "CheckedChanged",
                EventCallback.Factory.Create<string>(this, (string v) => _mode = Enum.Parse<ReservationMode>(v)));
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "app-field");
            content.OpenComponent<SfRadioButton<string>>(13);
            content.AddComponentParameter(14, "Label", (string)L["Sales.Reservation.UntilDay"]);
            content.AddComponentParameter(15, "Name", "reservation-mode");
            content.AddComponentParameter(16, "Value", "Until");
            content.AddComponentParameter(17, "Checked", _mode.ToString());
            content.AddComponentParameter(18, "CheckedChanged",
                EventCallback.Factory.Create<string>(this, (string v) => _mode = Enum.Parse<ReservationMode>(v)));
            content.CloseComponent();
            content.OpenComponent<SfDatePicker<DateOnly?>>(19);
            // Days before today cannot be picked, matching the rule ExtendAsync applies to
            // prefilled dates.
            content.AddComponentParameter(20, "Min", DateTime.Today);
            // Switching to Indefinite disables the picker but keeps _until, so switching back
            // restores the date.
            content.AddComponentParameter(21, "Enabled", _mode == ReservationMode.Until);
            content.AddComponentParameter(22, "Width", "200px");
            content.AddComponentParameter(23, "Value", _until);
            content.AddComponentParameter(24, "ValueChanged",
                EventCallback.Factory.Create<DateOnly?>(this, (DateOnly? value) => _until = value));
            // ValueExpression ties the picker to the _until field, alongside the Value and
            // ValueChanged pair.
            content.AddComponentParameter(25, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _until));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SfButton>(0);
            footer.AddComponentParameter(1, "CssClass", "e-primary");
            // Blocks double submits and an Until hold without a day; Indefinite needs no date.
            footer.AddComponentParameter(2, "Disabled", _busy || (_mode == ReservationMode.Until && _until is null));
            footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            footer.AddAttribute(4, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, (string)L[_extending ? "Sales.Reservation.Extend" : "Sales.Order.Confirm"])));
            footer.CloseComponent();

            footer.OpenComponent<SfButton>(5);
            // Cancel only drops the pending id; no request is sent and OnChanged is not raised.
            footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmId = null));
            footer.AddAttribute(7, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, (string)L["Common.Cancel"])));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Closing the panel any way forgets the shown result.
    /// </summary>
    private void OnShortageVisibleChanged(bool visible)
    {
        if (!visible)
            _result = null;
    }

    private void RenderShortageDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogTemplates>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
            header.AddContent(0, (string)L["Sales.Reservation.Shortage"])));
        builder.AddAttribute(2, "Content", (RenderFragment)(content =>
        {
            // Without a stored result the content renders nothing.
            if (_result is not { } result) return;

            content.OpenElement(0, "p");
            content.AddAttribute(1, "class", "app-message");
            content.AddContent(2, (string)L["Sales.Reservation.ShortageHint"]);
            content.CloseElement();

            content.OpenElement(3, "table");
            content.AddAttribute(4, "class", "app-lines");
            content.OpenElement(5, "thead");
            content.OpenElement(6, "tr");
            content.OpenElement(7, "th");
            content.AddContent(8, (string)L["Common.Code"]);
            content.CloseElement();
            content.OpenElement(9, "th");
            content.AddContent(10, (string)L["Common.Name"]);
            content.CloseElement();
            content.OpenElement(11, "th");
            content.AddAttribute(12, "class", "app-number");
            content.AddContent(13, (string)L["Sales.Reservation.ToReserve"]);
            content.CloseElement();
            content.OpenElement(14, "th");
            content.AddAttribute(15, "class", "app-number");
            content.AddContent(16, (string)L["Sales.Reservation.Reserved"]);
            content.CloseElement();
            content.OpenElement(17, "th");
            content.AddAttribute(18, "class", "app-number");
            content.AddContent(19, (string)L["Sales.Reservation.Missing"]);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(20, "tbody");
            // Rows reuse the same sequence numbers on every pass, which Blazor accepts for loops.
            foreach (var line in result.Shortages)
            {
                content.OpenElement(21, "tr");
                content.OpenElement(22, "td");
                content.AddContent(23, line.ProductCode);
                content.CloseElement();
                content.OpenElement(24, "td");
                content.AddContent(25, line.ProductName);
                content.CloseElement();
                content.OpenElement(26, "td");
                content.AddAttribute(27, "class", "app-number");
                // The format shows up to four decimals without trailing zeros: 2.5 renders as
                // "2.5", 3 as "3", and 1.23456 rounds to "1.2346".
                content.AddContent(28, line.ToReserve.ToString("0.####"));
                content.CloseElement();
                content.OpenElement(29, "td");
                content.AddAttribute(30, "class", "app-number");
                content.AddContent(31, line.Reserved.ToString("0.####"));
                content.CloseElement();
                content.OpenElement(32, "td");
                content.AddAttribute(33, "class", "app-number");
                // The missing quantity is emphasised with the error class, since it is what
                // blocked the hold.
                content.OpenElement(34, "strong");
                content.AddAttribute(35, "class", "app-error");
                content.AddContent(36, line.Missing.ToString("0.####"));
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SfButton>(0);
            footer.AddComponentParameter(1, "CssClass", "e-primary");
            // Clearing _result also makes the content fragment render empty.
            footer.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _result = null));
            footer.AddAttribute(3, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, (string)L["Common.Ok"])));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
