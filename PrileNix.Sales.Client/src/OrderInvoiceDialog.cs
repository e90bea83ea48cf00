/*
 * Shows a modal dialog that issues an invoice for one sales order. OpenAsync loads the order,
 * resets the request and exchange-rate state, and assigns `_order`; a non-null `_order` is what
 * makes the dialog visible. For an order with a currency, OpenAsync also checks the rate-override
 * permission and loads VAT choices before fetching the rate. The form writes straight into
 * `_request`, and a changed sale date re-runs RefreshRateAsync. IssueAsync posts `_request` to the
 * order's invoice endpoint, then clears `_order` and raises OnIssued; the close icon and Cancel
 * only clear `_order`.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Client.Lines;

namespace PrileNix.Sales.Client;

/// <summary>Dialog pro fakturu (ne doklad o platbě) objednávky; po vystavení se dialog zavře.</summary>
public class OrderInvoiceDialog : PluginComponentBase
{
    /// <summary>
    /// Used only by IssueAsync, which awaits EnsureLoadedAsync before posting the invoice.
    /// </summary>
    [Inject] private CurrentPointOfSale Points { get; set; } = default!;

    /// <summary>
    /// Raised only after a successful post, once `_order` has already been cleared.
    /// </summary>
    [Parameter] public EventCallback OnIssued { get; set; }

    /// <summary>
    /// Also acts as the visibility flag: when null the dialog is hidden and RenderContent renders
    /// nothing.
    /// </summary>
    private SalesOrderDto? _order;
    /// <summary>
    /// Replaced on every OpenAsync so values from a previous order do not carry over; IssueAsync
    /// posts it exactly as the form left it.
    /// </summary>
    private IssueDocumentRequest _request = new();
    private ExchangeRateDto? _rate;   // kurz platný k datu zdanění
    /// <summary>
    /// Holds the message of an ApiException from the rate fetch; while set, it replaces the
    /// manual-rate and rate-table notes.
    /// </summary>
    private string? _rateError;
    /// <summary>
    /// Read by RefreshRateAsync to tell whether any line uses an intra-community zero rate. If
    /// loading fails, it keeps whatever list it already held.
    /// </summary>
    private List<VatChoice> _vatRates = [];
    private DateOnly? _rateDay;       // den, pro který je načtený kurz — kurz se načítá jen při jeho změně, ne při každém překreslení
    /// <summary>
    /// Assigned only when the opened order has a currency; it chooses between the editable rate box
    /// and plain read-only text.
    /// </summary>
    private bool _canChangeRate;
    /// <summary>
    /// Disables the Issue button while the post runs; it is reset in IssueAsync's finally block,
    /// even when an exception is thrown.
    /// </summary>
    private bool _issuing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "Visible", _order != null);
        // Raised when the dialog closes by its close icon; clearing `_order` keeps Visible in
        // step, so the next render does not show the dialog again.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
        {
            if (!visible) _order = null;
        }));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "560px");
        builder.AddComponentParameter(5, "ShowCloseIcon", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header =>
            {
                header.AddContent(9, L["Sales.Order.Invoice"].Value);
                header.AddMarkupContent(10, " – ");
                header.AddContent(11, _order?.Number);
            }));
            dialog.AddAttribute(12, "Content", (RenderFragment)RenderContent);
            dialog.AddAttribute(91, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(92);
                footer.AddComponentParameter(93, "CssClass", "e-primary");
                footer.AddComponentParameter(94, "Disabled", _issuing);
                footer.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueAsync));
                footer.AddAttribute(96, "ChildContent", (RenderFragment)(content => content.AddContent(97, L["Sales.Document.Issue"].Value)));
                footer.CloseComponent();
                footer.OpenComponent<SfButton>(99);
                // Nothing is posted; the edited request stays until the next OpenAsync replaces
                // it.
                footer.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _order = null; }));
                footer.AddAttribute(101, "ChildContent", (RenderFragment)(content => content.AddContent(102, L["Common.Cancel"].Value)));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // Guards against rendering while closed, because every field below reads the order.
        if (_order is not { } order) return;

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "app-form-columns");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "app-field");
        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "app-label");
        builder.AddContent(19, L["Sales.Document.SoldOn"].Value);
        builder.CloseElement();
        builder.OpenComponent<SfDatePicker<DateOnly?>>(21);
        builder.AddComponentParameter(22, "ShowClearButton", true);
        builder.AddComponentParameter(23, "Placeholder", L["Sales.Document.SoldOnDefault"].Value);
        builder.AddComponentParameter(24, "Value", _request.SoldOn);
        // A new sale date can move the VAT day and so the rate day. RefreshRateAsync fetches again
        // only when that derived day changes, and a cleared date means today.
        builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, async value =>
        {
            _request.SoldOn = value;
            await RefreshRateAsync();
        }));
        builder.AddComponentParameter(26, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _request.SoldOn));
        builder.CloseComponent();
        builder.CloseElement();

        // OpenAsync always sets the type to Invoice, so every order opened through it shows the
        // sale period fields.
        if (_request.Type == SalesDocumentType.Invoice)
        {
            builder.OpenComponent<SalePeriodFields>(27);
            // Falls back to today when no sale date is entered, the same fallback RefreshRateAsync
            // uses.
            builder.AddComponentParameter(28, "SaleDay", _request.SoldOn ?? DateOnly.FromDateTime(DateTime.Today));
            builder.AddComponentParameter(29, "From", _request.PeriodFrom);
            builder.AddComponentParameter(30, "FromChanged", EventCallback.Factory.Create<DateOnly?>(this, value => { _request.PeriodFrom = value; }));
            builder.AddComponentParameter(31, "To", _request.PeriodTo);
            builder.AddComponentParameter(32, "ToChanged", EventCallback.Factory.Create<DateOnly?>(this, value => { _request.PeriodTo = value; }));
            builder.CloseComponent();
        }

        // The rate block appears only for orders carrying a currency; orders without one show no
        // rate and no converted total.
        if (order.Currency is { } currency)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "app-field");
            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "app-label");
            builder.AddContent(37, L["Sales.Document.ExchangeRate"].Value);
            builder.AddContent(38, " ");
            builder.AddContent(39, currency.Code);
            builder.CloseElement();
            if (_canChangeRate)
            {
                builder.OpenComponent<SfNumericTextBox<decimal?>>(40);
                builder.AddComponentParameter(41, "Value", _request.ExchangeRate);
                builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value =>
                {
                    // Zero, a negative value or a cleared box is stored as null, which means "use
                    // the fetched rate". For example, typing 0 leaves the total below converted
                    // with `_rate`.
                    _request.ExchangeRate = value > 0 ? value : null;
                }));
                builder.AddComponentParameter(43, "Min", (decimal?)0m);
                builder.AddComponentParameter(44, "Decimals", (int?)6);
                builder.AddComponentParameter(45, "Format", "0.0000##");
                builder.AddComponentParameter(46, "ShowSpinButton", false);
                builder.AddComponentParameter(47, "ShowClearButton", true);
                // The fetched rate is shown as the placeholder, so an empty box still shows which
                // rate will apply.
                builder.AddComponentParameter(48, "Placeholder", _rate?.Rate.ToString("0.0000##") ?? "");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(49, "div");
                builder.AddContent(50, _rate?.Rate.ToString("0.0000##"));
                builder.CloseElement();
            }
            // Only one note shows, in this order: a fetch error, then the manual-rate note, then
            // the rate-table note.
            if (_rateError is { } error)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "app-error");
                builder.AddAttribute(53, "role", "alert");
                builder.AddContent(54, error);
                builder.CloseElement();
            }
            else if (_request.ExchangeRate.HasValue)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "app-message");
                builder.AddContent(57, L["Sales.Document.RateByHand"].Value);
                builder.CloseElement();
            }
            else if (_rate is { } rate)
            {
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "app-message");
                // Uses the table number when present, otherwise the localized name of the rate's
                // source, along with the rate's date.
                builder.AddContent(60, L["Sales.Document.RateOfTable", rate.TableNumber ?? L.Enum(rate.Source), rate.Date.ToString("d")].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (order.Currency is { } payCurrency)
        {
            builder.OpenElement(61, "p");
            builder.AddContent(62, L["Print.ToPay"].Value);
            builder.AddContent(63, ": ");
            builder.OpenElement(64, "strong");
            builder.AddContent(65, payCurrency.GrossTotal.ToString("N2"));
            builder.AddContent(66, " ");
            builder.AddContent(67, payCurrency.Code);
            builder.CloseElement();
            // A manually entered rate takes precedence over the fetched one. With neither
            // available, only the currency total is shown.
            if ((_request.ExchangeRate ?? _rate?.Rate) is { } usedRate)
            {
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "app-message");
                builder.AddMarkupContent(70, "&nbsp;≈ ");
                builder.AddContent(71, CurrencyCalculator.ToBase(payCurrency.GrossTotal, usedRate).ToString("N2"));
                builder.AddContent(72, " ");
                builder.AddContent(73, L["Print.Currency"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(76);
        builder.AddComponentParameter(77, "Label", L["Sales.Document.SplitPayment"].Value);
        builder.AddComponentParameter(78, "Checked", _request.SplitPayment);
        builder.AddComponentParameter(79, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { _request.SplitPayment = value; }));
        builder.AddComponentParameter(80, "CheckedExpression", (Expression<Func<bool>>)(() => _request.SplitPayment));
        builder.CloseComponent();
        // This explanatory message is always shown under the split-payment checkbox, whatever its
        // state.
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "app-message");
        builder.AddContent(84, L["Sales.Document.SplitPaymentAuto"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Receives the order's own note and the Invoice type; edits land in `_request.Notes`.
        builder.OpenComponent<NotesField>(86);
        builder.AddComponentParameter(87, "Type", SalesDocumentType.Invoice);
        builder.AddComponentParameter(88, "OrderNote", order.Note);
        builder.AddComponentParameter(89, "Value", _request.Notes);
        builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _request.Notes = value; }));
        builder.CloseComponent();
    }

    /// <summary>Otevře dialog pro objednávku — načte ji.</summary>
    public async Task OpenAsync(Guid orderId)
    {
        SalesOrderDto? order = null;
        // If the fetch fails or returns null, the method returns before touching any state, so the
        // dialog stays as it was.
        if (!await TryAsync(async () => order = await Api.GetAsync<SalesOrderDto>($"api/sales/orders/{orderId}"), null)
            || order == null)
            return;

        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // Datum uskutečnění se předvyplní dnem posledního odeslání, pokud to nebylo dnes.
        DateOnly? lastShipped = order.Shipments.Count > 0
            ? order.Shipments.Max(s => DateOnly.FromDateTime(s.ShippedAt.ToLocalTime().DateTime))
            : null;
        _request = new IssueDocumentRequest { Type = SalesDocumentType.Invoice, SoldOn = lastShipped == today ? null : lastShipped };
        _rate = null;
        _rateError = null;
        // Clearing `_rateDay` forces RefreshRateAsync to fetch even when the new order's rate day
        // equals the previous one's, whose currency may differ.
        _rateDay = null;
        _order = order;
        if (order.Currency != null)
        {
            _canChangeRate = await HasPermissionAsync("sales.documents.exchange_rate");
            // Must finish before RefreshRateAsync, because its intra-community test reads
            // `_vatRates`.
            await TryAsync(async () => _vatRates = await VatChoice.LoadAsync(Api, L), null);
            await RefreshRateAsync();
        }
        // OpenAsync is public and may be called by a parent outside this component's event
        // callbacks, so a render is requested explicitly.
        StateHasChanged();
    }

    /// <summary>Načte kurz k datu zdanění pro měnu dokladu — jen když se den kurzu změnil.</summary>
    private async Task RefreshRateAsync()
    {
        SalesOrderDto? order = _order;
        if (order?.Currency is not { } currency) return;
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // True when any line's VAT code matches a choice of kind IntraCommunity0. A line whose
        // code matches no choice counts as false.
        bool timeTest = order.Lines.Any(l => _vatRates.FirstOrDefault(r => r.Code == l.VatCode)?.Kind == VatRateKind.IntraCommunity0);
        // The rate day is derived in two steps from today: VatDay combines the sale date,
        // defaulting to today, with the intra-community flag, and RateDay maps that VAT day.
        DateOnly day = SaleDates.RateDay(today, SaleDates.VatDay(today, _request.SoldOn ?? today, timeTest));
        // This cache check makes repeated date edits that resolve to the same day free.
        if (_rateDay == day) return;
        // The old rate and error are cleared before fetching, so a failed fetch for a new day
        // never leaves the previous day's rate on screen.
        _rate = null;
        _rateError = null;
        // Stored before the request, so a failed fetch is not retried until the derived day
        // changes.
        _rateDay = day;
        try
        {
            _rate = await Api.GetAsync<ExchangeRateDto>(
                $"api/exchange-rates/before?currency={currency.Code}&day={day:yyyy-MM-dd}");
        }
        catch (ApiException e)
        {
            // Only ApiException is caught here; any other exception propagates to the caller.
            _rateError = e.Message;
        }
    }

    private async Task IssueAsync()
    {
        SalesOrderDto? order = _order;
        // A local copy keeps the order id fixed even if `_order` is cleared while the post is
        // awaited.
        if (order is null) return;
        _issuing = true;
        try
        {
            await Points.EnsureLoadedAsync();
            // Succeeds only when TryAsync reports success. On failure the dialog stays open with
            // the request intact, so the user can retry.
            if (await TryAsync(() => Api.PostAsync($"api/sales/orders/{order.Id}/invoice", _request),
                    "Sales.Order.Invoiced"))
            {
                _order = null;
                await OnIssued.InvokeAsync();
            }
        }
        finally
        {
            _issuing = false;
        }
    }
}
