/*
 * Shows the payments recorded against one sales order and drives three cash actions from them:
 * taking a payment into an open cash register, refunding the unused part of a payment, and issuing
 * an advance invoice from a payment. OnParametersSetAsync checks permissions and then calls
 * LoadAsync, which fetches the payment list and the order status; everything rendered reads those
 * two results. Each dialog is opened by setting its own state field (_receiveOpen, _refunding,
 * _advanceFor) and closed by clearing it. Every successful post reloads both lists. The whole UI
 * is built in code through RenderTreeBuilder helpers that wrap their output in regions, so each
 * helper can number its frames from zero.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Płatności przy zamówieniu sprzedaży: przyjęcie wpłaty do kasy, zwrot niewykorzystanej
/// kwoty i wystawienie FA zaliczkowej z wpłaty.
/// </summary>
public class OrderPayments : PluginComponentBase
{
    /// <summary>
    /// Document type key checked in two places: by CanIssueAdvance, and by the payment row before
    /// it shows the advance-invoice deadline badge.
    /// </summary>
    private const string AdvanceInvoiceType = "sales.advance_invoice";

    [Parameter]
    public Guid OrderId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Result of the last successful load; until it arrives, BuildRenderTree renders only the three
    /// dialogs, which stay hidden.
    /// </summary>
    private OrderPaymentsDto? _payments;
    /// <summary>
    /// Payment the advance-invoice dialog is open for; any non-null value makes that dialog
    /// visible, and null closes it.
    /// </summary>
    private OrderPaymentDto? _advanceFor;
    private IssueAdvanceInvoiceRequest _advanceRequest = new();
    /// <summary>
    /// Server-computed preview of the advance invoice; while it is null the dialog shows no content
    /// and its issue button is disabled.
    /// </summary>
    private AdvancePreviewDto? _preview;

    // Notatki sprzedaży, które jadą na FA zaliczkową — przez ten sam slot co na
    // zamówieniu i na FV, żeby wtyczka mogła dorzucić swoje adnotacje.
    private readonly Dictionary<string, object?> _notesSlot = new() { ["DocumentType"] = SalesDocumentType.AdvanceInvoice };
    /// <summary>
    /// Filled from the sales.documents.issue permission on each parameter set; it gates only the
    /// advance-invoice action.
    /// </summary>
    private bool _canIssue;
    /// <summary>
    /// Loaded only to read the order status; while it is null, Closed is false and CanIssueAdvance
    /// does not block on status.
    /// </summary>
    private OrderPayments.SalesOrderSnapshotLite? _order;
    /// <summary>
    /// Registers from the last fetch, refreshed each time the receive or refund dialog opens.
    /// </summary>
    private List<RegisterStateDto> _registers = new();
    private ReceiveOrderPaymentRequest _receive = new();
    /// <summary>
    /// Payment being refunded; a non-null value shows the refund dialog and supplies the amount
    /// limit and the header number.
    /// </summary>
    private OrderPaymentDto? _refunding;
    private RefundOrderPaymentRequest _refund = new();
    private bool _receiveOpen;
    /// <summary>
    /// Filled from the finance.cash.operate permission; it gates both the receive and the refund
    /// actions.
    /// </summary>
    private bool _canOperate;
    /// <summary>
    /// Set while a post is in flight, so that every confirm button built from it is disabled and a
    /// second click cannot send a duplicate.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Ensures the address shortcuts open a dialog at most once per component instance, even though
    /// OnParametersSetAsync runs again whenever the parameters change.
    /// </summary>
    private bool _autoOpened;
    /// <summary>
    /// Treats Cancelled like Closed. This blocks receiving payments and advance invoices, and it is
    /// also the only state in which refunds are offered.
    /// </summary>
    private bool Closed => _order?.Status is SalesOrderStatus.Closed or SalesOrderStatus.Cancelled;
    /// <summary>
    /// Lazy filter over the last fetched list, evaluated anew at each use. A register whose
    /// LastReport is null, or whose report is not Open, is left out.
    /// </summary>
    private IEnumerable<RegisterStateDto> OpenRegisters => _registers.Where(r => r.LastReport?.Status == CashReportStatus.Open);

    /// <summary>
    /// Permissions and LoadAsync must finish before the shortcut checks, because those checks read
    /// _canOperate and Closed, and Closed depends on the freshly loaded order.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _canOperate = await HasPermissionAsync("finance.cash.operate");
        _canIssue = await HasPermissionAsync("sales.documents.issue");
        await LoadAsync();

        // Skrót z adresu: receive=1 od razu otwiera przyjęcie wpłaty, advance=1 — FA zaliczkową.
        if (!_autoOpened && _canOperate && !Closed && Navigation.Uri.Contains("receive=1", StringComparison.Ordinal))
        {
            _autoOpened = true;
            await OpenReceive();
        }

        // Opens the advance dialog for the first listed payment that both needs an invoice and
        // passes CanIssueAdvance. If no payment qualifies, nothing opens and _autoOpened stays
        // false.
        if (!_autoOpened && Navigation.Uri.Contains("advance=1", StringComparison.Ordinal)
            && _payments?.Payments.FirstOrDefault(p => p.NeedsAdvanceInvoice && CanIssueAdvance(p)) is { } advancing)
        {
            _autoOpened = true;
            await OpenAdvance(advancing);
        }
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Można wystawić FA zaliczkową: gdy uprawnienie do dokumentów jest przyznane, typ dokumentu
    /// jest włączony, faktura nie została jeszcze wystawiona, z wpłaty zostało coś
    /// niewykorzystanego, a zamówienie nie jest zamknięte.
    /// </summary>
    private bool CanIssueAdvance(OrderPaymentDto payment)
        => _canIssue
           && DocumentTypes.IsEnabled(AdvanceInvoiceType)
           && payment.AdvanceInvoiceId is null
           && payment.Remaining > 0
           && _order?.Status is not (SalesOrderStatus.Closed or SalesOrderStatus.Cancelled);

    /// <summary>
    /// The preview is cleared and the request recreated before the dialog becomes visible. Without
    /// this, a date or notes typed for an earlier payment would carry over, and the issue button
    /// would be enabled against a stale preview while the new one loads.
    /// </summary>
    private async Task OpenAdvance(OrderPaymentDto payment)
    {
        _preview = null;
        _advanceRequest = new IssueAdvanceInvoiceRequest();
        _advanceFor = payment;
        await TryAsync(async () => _preview = await Api.GetAsync<AdvancePreviewDto>(
            $"api/finance/order-payments/{payment.Id}/advance-invoice"));
    }

    /// <summary>
    /// Does nothing if the dialog was closed in the meantime. Otherwise it posts the request
    /// together with the chosen issue date and notes.
    /// </summary>
    private async Task IssueAdvanceAsync()
    {
        if (_advanceFor is not { } payment)
        {
            return;
        }

        // The finally block resets _busy even when the call throws, so the button cannot stay
        // disabled for good.
        _busy = true;
        try
        {
            IssuedAdvanceDocument? issued = null;
            if (await TryAsync(
                    async () => issued = await Api.PostAsync<IssuedAdvanceDocument>(
                        $"api/finance/order-payments/{payment.Id}/advance-invoice", _advanceRequest),
                    "Finance.OrderPayment.AdvanceIssued"))
            {
                // Closing and reloading happen only when TryAsync reports success. On failure the
                // dialog stays open with the user's input intact, so they can retry.
                _advanceFor = null;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Both fetches run inside one TryAsync and in sequence. If the payments call throws, the order
    /// call is never made, so _order keeps its previous value.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _payments = await Api.GetAsync<OrderPaymentsDto>(
            $"api/finance/orders/{OrderId}/payments");
        _order = await Api.GetAsync<SalesOrderSnapshotLite>(
            $"api/sales/orders/{OrderId}");
    });

    private async Task OpenReceive()
    {
        // Registers are fetched again on every open so that OpenRegisters reflects reports opened
        // or closed since the last look. If the fetch fails, the previous list is used.
        await TryAsync(async () => _registers = await Api.GetAsync<List<RegisterStateDto>>("api/finance/cash/registers"));
        // The amount is prefilled with the outstanding ToPay from the last load, or 0 before any
        // load. The register defaults to the first open one; Guid.Empty, meaning none is open,
        // keeps Save disabled.
        _receive = new ReceiveOrderPaymentRequest
        {
            Amount = _payments?.ToPay ?? 0,
            RegisterId = OpenRegisters.FirstOrDefault()?.Id ?? Guid.Empty,
        };
        _receiveOpen = true;
    }

    private async Task OpenRefund(OrderPaymentDto payment)
    {
        await TryAsync(async () => _registers = await Api.GetAsync<List<RegisterStateDto>>("api/finance/cash/registers"));
        // The refund amount starts at the payment's full unused Remaining, which is also the Max
        // passed to the amount box in the refund dialog.
        _refund = new RefundOrderPaymentRequest
        {
            Amount = payment.Remaining,
            RegisterId = OpenRegisters.FirstOrDefault()?.Id ?? Guid.Empty,
        };
        // Assigned last, so the dialog opens with the register list and request already prepared.
        _refunding = payment;
    }

    private async Task ReceiveAsync()
    {
        // No register or amount check is done here; it relies on the Save button being disabled
        // for an empty register or a non-positive amount.
        _busy = true;
        try
        {
            if (await TryAsync(
                    () => Api.PostAsync($"api/finance/orders/{OrderId}/payments", _receive),
                    "Finance.OrderPayment.Received"))
            {
                // On success the dialog is closed and data reloaded, so Paid, ToPay and the table
                // show the new payment. On failure the dialog stays open.
                _receiveOpen = false;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RefundAsync()
    {
        // Guards against the dialog having been cancelled before the click was handled.
        if (_refunding is not { } payment)
        {
            return;
        }

        _busy = true;
        try
        {
            if (await TryAsync(
                    () => Api.PostAsync($"api/finance/order-payments/{payment.Id}/refund", _refund),
                    "Finance.OrderPayment.Refunded"))
            {
                // Clearing _refunding hides the dialog; the reload then refreshes Remaining, which
                // in turn decides whether the refund button still shows.
                _refunding = null;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Unpaid wins whenever Paid is zero or less, whatever ToPay is. Otherwise a positive ToPay
    /// gives PartlyPaid (for example Paid 400, ToPay 600), and ToPay of zero or less gives
    /// FullyPaid.
    /// </summary>
    private static string StatusKey(OrderPaymentsDto p)
        => p.Paid <= 0 ? "Finance.OrderPayment.Unpaid"
            : p.ToPay > 0 ? "Finance.OrderPayment.PartlyPaid"
                : "Finance.OrderPayment.FullyPaid";

    /// <summary>
    /// Uses the same three branches in the same order as StatusKey, so the badge colour matches its
    /// text; change both together.
    /// </summary>
    private static string StatusCss(OrderPaymentsDto p)
        => p.Paid <= 0 ? "app-badge" : p.ToPay > 0 ? "app-badge app-badge-warning" : "app-badge app-badge-success";

    /// <summary>
    /// Sequence numbers here are fixed constants, and every helper opens its own region, so
    /// conditional blocks never shift one another's numbers during diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_payments is { } payments)
        {
            builder.OpenElement(0, "h3");
            builder.AddContent(1, L["Finance.OrderPayment.Title"].Value);
            builder.CloseElement();

            // A payment list with a currency gets no Paid/ToPay summary and no receive button,
            // only the in-currency message; the table of existing payments is still shown.
            if (payments.Currency is null)
            {
                RenderSummary(builder, 2, payments);
            }

            if (payments.Payments.Count > 0)
            {
                RenderPaymentsTable(builder, 3, payments);
            }

            if (payments.Currency is { } currency)
            {
                builder.OpenElement(4, "p");
                builder.AddAttribute(5, "class", "app-message");
                builder.AddContent(6, L["Sales.OrderPayment.InCurrency", currency].Value);
                builder.CloseElement();
            }
            else if (_canOperate && !Closed)
            {
                AddButton(builder, 7, "e-small e-success", "e-icons e-sum",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OpenReceive), "Finance.OrderPayment.Receive");
            }
        }

        // The dialogs are always in the tree, even before the first load; their visibility comes
        // only from their own state fields.
        RenderReceiveDialog(builder, 10);
        RenderRefundDialog(builder, 11);
        RenderAdvanceDialog(builder, 12);
    }

    /// <summary>
    /// Looks the key up when the fragment renders, not when it is created, so the text follows the
    /// current localizer.
    /// </summary>
    private RenderFragment Text(string key) => b => b.AddContent(0, L[key].Value);

    private void AddLabel(RenderTreeBuilder builder, int sequence, string element, string key)
    {
        // The region lets callers pass any single sequence number while the label's inner frames
        // restart at zero.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, element);
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, L[key].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddHeaderCell(RenderTreeBuilder builder, int sequence, string key, bool numeric)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        if (numeric)
        {
            builder.AddAttribute(1, "class", "app-number");
        }
        builder.AddContent(2, L[key].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The strong and plain branches use different sequence numbers, so the diff treats them as
    /// distinct frames rather than reusing one for the other.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? text, bool numeric, bool strong = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (numeric)
        {
            builder.AddAttribute(1, "class", "app-number");
        }
        if (strong)
        {
            builder.OpenElement(2, "strong");
            builder.AddContent(3, text);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(4, text);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each optional parameter is added only when given. This lets SfButton keep its own defaults;
    /// for example, an omitted disabled flag leaves the button enabled.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, string? iconCss,
        EventCallback<MouseEventArgs> onClick, string textKey, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(1, "CssClass", cssClass);
        }
        if (iconCss is not null)
        {
            builder.AddComponentParameter(2, "IconCss", iconCss);
        }
        if (disabled is { } isDisabled)
        {
            builder.AddComponentParameter(3, "Disabled", isDisabled);
        }
        builder.AddComponentParameter(4, "OnClick", onClick);
        builder.AddComponentParameter(5, "ChildContent", Text(textKey));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddRegisterPicker(RenderTreeBuilder builder, int sequence, Guid value, Action<Guid> setValue,
        Expression<Func<Guid>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDropDownList<Guid, RegisterStateDto>>(0);
        // Bound to the lazy OpenRegisters, so the list offers only registers whose last report is
        // open, as of the last fetch.
        builder.AddComponentParameter(1, "DataSource", OpenRegisters);
        builder.AddComponentParameter(2, "Value", value);
        // The setter writes straight into the request object, and ValueExpression names the same
        // field for Blazor's binding conventions; the two must point at the same property.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", expression);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(0);
            // Maps the dropdown's value to the register Id and its visible text to Name.
            fields.AddComponentParameter(1, "Value", "Id");
            fields.AddComponentParameter(2, "Text", "Name");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddAmountBox(RenderTreeBuilder builder, int sequence, decimal value, Action<decimal> setValue,
        Expression<Func<decimal>> expression, decimal? max = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfNumericTextBox<decimal>>(0);
        // Amounts start at zero and are kept to two decimals. Max is set only when given, which
        // the refund dialog uses to cap the amount at the unused remainder.
        builder.AddComponentParameter(1, "ShowSpinButton", false);
        builder.AddComponentParameter(2, "Min", 0m);
        if (max is { } maxValue)
        {
            builder.AddComponentParameter(3, "Max", maxValue);
        }
        builder.AddComponentParameter(4, "Format", "N2");
        builder.AddComponentParameter(5, "Decimals", (int?)2);
        builder.AddComponentParameter(6, "ValidateDecimalOnType", true);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Leaves the div open, and the caller must close it. The helper uses sequence, sequence + 1
    /// and sequence + 2, which is why callers space fields ten apart and start child content at
    /// sequence + 3.
    /// </summary>
    private static void OpenField(RenderTreeBuilder builder, int sequence, bool fullWidth)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "app-field");
        if (fullWidth)
        {
            // Makes the field span every column of the surrounding form grid.
            builder.AddAttribute(sequence + 2, "style", "grid-column: 1 / -1");
        }
    }

    /// <summary>
    /// Shows Paid in bold, ToPay plain, and a status badge built from StatusKey and StatusCss. It
    /// is rendered only for payment lists without a currency.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, int sequence, OrderPaymentsDto payments)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");

        builder.OpenElement(2, "div");
        AddLabel(builder, 3, "span", "Finance.OrderPayment.Paid");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, payments.Paid.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(6, "div");
        AddLabel(builder, 7, "span", "Finance.OrderPayment.ToPay");
        builder.AddContent(8, payments.ToPay.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", StatusCss(payments));
        builder.AddContent(12, L[StatusKey(payments)].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPaymentsTable(RenderTreeBuilder builder, int sequence, OrderPaymentsDto payments)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");
        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        AddHeaderCell(builder, 4, "Common.Number", false);
        AddHeaderCell(builder, 5, "Common.Date", false);
        AddHeaderCell(builder, 6, "Finance.Settlement.Amount", true);
        AddHeaderCell(builder, 7, "Finance.OrderPayment.Unused", true);
        AddHeaderCell(builder, 8, "Finance.Settlement.Description", false);
        AddHeaderCell(builder, 9, "Finance.OrderPayment.AdvanceInvoice", false);
        // An empty header cell sits above the per-row action buttons.
        builder.AddMarkupContent(10, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "tbody");
        foreach (var payment in payments.Payments)
        {
            // Every row shares sequence 12, and the region opened inside RenderPaymentRow keeps
            // each row's frames separate.
            RenderPaymentRow(builder, 12, payment);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPaymentRow(RenderTreeBuilder builder, int sequence, OrderPaymentDto payment)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        AddCell(builder, 1, payment.Number, false);
        AddCell(builder, 2, payment.Date.ToString("d"), false);
        AddCell(builder, 3, payment.Amount.ToString("N2"), true);
        AddCell(builder, 4, payment.Remaining.ToString("N2"), true);

        builder.OpenElement(5, "td");
        builder.AddContent(6, payment.Description);
        builder.AddContent(7, " ");
        // The transaction id is shown in parentheses after the description when present, and an
        // empty string when it is absent.
        builder.AddContent(8, payment.TransactionId is { } transactionId ? "(" + transactionId + ")" : "");
        builder.CloseElement();

        builder.OpenElement(9, "td");
        // An existing invoice always takes precedence and is shown as a link to the sales
        // document. A deadline badge appears only for payments still needing an invoice, with a
        // deadline set and the document type enabled.
        if (payment.AdvanceInvoiceId is { } invoiceId)
        {
            builder.OpenComponent<InternalLink>(10);
            builder.AddComponentParameter(11, "Href", $"sales/documents/{invoiceId}");
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(link => link.AddContent(0, payment.AdvanceInvoiceNumber)));
            builder.CloseComponent();
        }
        else if (payment.NeedsAdvanceInvoice
                 && payment.AdvanceInvoiceDeadline is { } deadline
                 && DocumentTypes.IsEnabled(AdvanceInvoiceType))
        {
            // Strictly earlier than today counts as overdue; a deadline equal to today still shows
            // the warning badge.
            var overdue = deadline < Today;
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", overdue ? "app-badge app-badge-danger" : "app-badge app-badge-warning");
            builder.AddAttribute(15, "title", L["Finance.OrderPayment.AdvanceDeadlineHint"].Value);
            builder.AddContent(16, L[overdue ? "Finance.OrderPayment.AdvanceOverdue" : "Finance.OrderPayment.AdvanceDue"].Value);
            builder.AddContent(17, " ");
            builder.AddContent(18, deadline.ToString("d"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(19, "td");
        if (CanIssueAdvance(payment))
        {
            // The lambda captures this row's payment; foreach gives each iteration its own
            // variable, so every button opens its own payment.
            AddButton(builder, 20, "e-small e-flat", "e-icons e-file-new",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdvance(payment)),
                "Finance.OrderPayment.IssueAdvance");
        }
        // Refunds are offered only after the order is closed or cancelled, and only for payments
        // with unused money left.
        if (_canOperate && payment.Remaining > 0 && Closed)
        {
            AddButton(builder, 21, "e-small e-flat", "e-icons e-undo",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRefund(payment)),
                "Finance.OrderPayment.RefundAction");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderReceiveDialog(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "520px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _receiveOpen);
        // Keeps _receiveOpen in step when the dialog closes itself, for example through the close
        // icon, so that the next render does not reopen it.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _receiveOpen = v));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddComponentParameter(1, "Header", Text("Finance.OrderPayment.Receive"));
            dialog.AddComponentParameter(2, "Content", (RenderFragment)RenderReceiveContent);
            dialog.AddComponentParameter(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                // Save stays disabled while a post runs, while no open register is chosen, or
                // while the amount is zero or less.
                AddButton(footer, 0, "e-primary", null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, ReceiveAsync), "Common.Save",
                    _busy || _receive.RegisterId == Guid.Empty || _receive.Amount <= 0);
                AddButton(footer, 1, null, null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _receiveOpen = false), "Common.Cancel");
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Field groups are numbered 10, 20, 30 and so on, so that each OpenField call and its children
    /// keep their own block of sequence numbers.
    /// </summary>
    private void RenderReceiveContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-form-columns");

        OpenField(builder, 10, fullWidth: true);
        AddLabel(builder, 13, "label", "Finance.Register");
        AddRegisterPicker(builder, 14, _receive.RegisterId, v => _receive.RegisterId = v, () => _receive.RegisterId);
        // When no register is open, the picker stays empty and this message explains why Save
        // cannot be pressed.
        if (!OpenRegisters.Any())
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "app-error");
            builder.AddContent(17, L["Finance.OrderPayment.NoOpenRegister"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        OpenField(builder, 20, fullWidth: false);
        AddLabel(builder, 23, "label", "Finance.Settlement.Amount");
        AddAmountBox(builder, 24, _receive.Amount, v => _receive.Amount = v, () => _receive.Amount);
        builder.CloseElement();

        OpenField(builder, 30, fullWidth: false);
        AddLabel(builder, 33, "label", "Common.Date");
        // The date is nullable and can be cleared. When it is empty, the placeholder shows the
        // localized today label.
        builder.OpenComponent<SfDatePicker<DateOnly?>>(34);
        builder.AddComponentParameter(35, "Placeholder", L["Finance.OrderPayment.Today"].Value);
        builder.AddComponentParameter(36, "ShowClearButton", true);
        builder.AddComponentParameter(37, "Value", _receive.Date);
        builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _receive.Date = v));
        builder.AddComponentParameter(39, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _receive.Date));
        builder.CloseComponent();
        builder.CloseElement();

        OpenField(builder, 40, fullWidth: true);
        AddLabel(builder, 43, "label", "Finance.OrderPayment.TransactionId");
        builder.OpenComponent<SfTextBox>(44);
        builder.AddComponentParameter(45, "Value", _receive.TransactionId);
        builder.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _receive.TransactionId = v));
        builder.AddComponentParameter(47, "ValueExpression", (Expression<Func<string>>)(() => _receive.TransactionId));
        builder.CloseComponent();
        builder.CloseElement();

        OpenField(builder, 50, fullWidth: true);
        AddLabel(builder, 53, "label", "Finance.Settlement.Description");
        builder.OpenComponent<SfTextBox>(54);
        builder.AddComponentParameter(55, "Value", _receive.Description);
        builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _receive.Description = v));
        builder.AddComponentParameter(57, "ValueExpression", (Expression<Func<string>>)(() => _receive.Description));
        builder.CloseComponent();
        builder.CloseElement();

        OpenField(builder, 60, fullWidth: true);
        // The checkbox records on the request whether the customer asked for an invoice.
        builder.OpenComponent<SfCheckBox<bool>>(63);
        builder.AddComponentParameter(64, "Label", L["Finance.OrderPayment.InvoiceRequested"].Value);
        builder.AddComponentParameter(65, "Checked", _receive.InvoiceRequested);
        builder.AddComponentParameter(66, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _receive.InvoiceRequested = v));
        builder.AddComponentParameter(67, "CheckedExpression", (Expression<Func<bool>>)(() => _receive.InvoiceRequested));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderRefundDialog(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDialog>(0);
        // Visibility comes from _refunding alone. The VisibleChanged handler reacts only to
        // closing, since opening always goes through OpenRefund.
        builder.AddComponentParameter(1, "Visible", _refunding is not null);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v =>
        {
            if (!v)
            {
                _refunding = null;
            }
        }));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "480px");
        builder.AddComponentParameter(5, "ShowCloseIcon", true);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddComponentParameter(1, "Header", (RenderFragment)(header =>
            {
                header.AddContent(0, L["Finance.OrderPayment.RefundAction"].Value);
                header.AddContent(1, " ");
                header.AddContent(2, _refunding?.Number);
            }));
            dialog.AddComponentParameter(2, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "app-form-columns");

                OpenField(content, 10, fullWidth: true);
                AddLabel(content, 13, "label", "Finance.Register");
                AddRegisterPicker(content, 14, _refund.RegisterId, v => _refund.RegisterId = v, () => _refund.RegisterId);
                content.CloseElement();

                OpenField(content, 20, fullWidth: false);
                AddLabel(content, 23, "label", "Finance.Settlement.Amount");
                AddAmountBox(content, 24, _refund.Amount, v => _refund.Amount = v, () => _refund.Amount,
                    _refunding?.Remaining ?? 0m);
                content.CloseElement();

                content.CloseElement();
            }));
            dialog.AddComponentParameter(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                AddButton(footer, 0, "e-warning", null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, RefundAsync), "Finance.OrderPayment.RefundAction",
                    _busy || _refund.RegisterId == Guid.Empty || _refund.Amount <= 0);
                AddButton(footer, 1, null, null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _refunding = null), "Common.Cancel");
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderAdvanceDialog(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDialog>(0);
        // As with refunds, visibility follows _advanceFor, and only a close event is handled here.
        builder.AddComponentParameter(1, "Visible", _advanceFor is not null);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v =>
        {
            if (!v)
            {
                _advanceFor = null;
            }
        }));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "600px");
        builder.AddComponentParameter(5, "ShowCloseIcon", true);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddComponentParameter(1, "Header", (RenderFragment)(header =>
            {
                header.AddContent(0, L["Finance.OrderPayment.IssueAdvance"].Value);
                header.AddMarkupContent(1, " – ");
                header.AddContent(2, _advanceFor?.Number);
            }));
            dialog.AddComponentParameter(2, "Content", (RenderFragment)RenderAdvanceContent);
            dialog.AddComponentParameter(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                AddButton(footer, 0, "e-primary", null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, IssueAdvanceAsync), "Finance.OrderPayment.IssueAdvance",
                    _busy || _preview is null);
                AddButton(footer, 1, null, null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _advanceFor = null), "Common.Cancel");
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders nothing until the preview arrives. The dialog then shows the order summary, the VAT
    /// breakdown, the earlier advances and the issue date and notes inputs.
    /// </summary>
    private void RenderAdvanceContent(RenderTreeBuilder builder)
    {
        if (_preview is not { } preview)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");

        builder.OpenElement(2, "div");
        AddLabel(builder, 3, "span", "Sales.Document.Order");
        builder.AddContent(4, preview.OrderNumber);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        AddLabel(builder, 6, "span", "Sales.Customer");
        builder.AddContent(7, preview.CustomerName);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        AddLabel(builder, 9, "span", "Sales.Order.GrossTotal");
        builder.AddContent(10, preview.OrderGross.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(11, "div");
        AddLabel(builder, 12, "span", "Sales.Advance.ReceivedOn");
        builder.AddContent(13, preview.ReceivedOn.ToString("d"));
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(20, "table");
        builder.AddAttribute(21, "class", "app-lines");
        builder.OpenElement(22, "thead");
        builder.OpenElement(23, "tr");
        AddHeaderCell(builder, 24, "Sales.Order.VatRate", true);
        AddHeaderCell(builder, 25, "Sales.Line.NetValue", true);
        AddHeaderCell(builder, 26, "Sales.Line.VatValue", true);
        AddHeaderCell(builder, 27, "Sales.Line.GrossValue", true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "tbody");
        foreach (var part in preview.Parts)
        {
            builder.OpenElement(29, "tr");
            // The 0.## format drops trailing zeros: a rate of 23 shows as 23% and 5.5 as 5.5%,
            // with the separator taken from the current culture.
            AddCell(builder, 30, part.VatRate.ToString("0.##") + "%", true);
            AddCell(builder, 31, part.Net.ToString("N2"), true);
            AddCell(builder, 32, part.Vat.ToString("N2"), true);
            AddCell(builder, 33, part.Gross.ToString("N2"), true);
            builder.CloseElement();
        }
        builder.OpenElement(34, "tr");
        builder.AddMarkupContent(35, "<td></td>");
        // The net and VAT totals are summed from the parts, while the gross total shows
        // preview.Amount as sent, not the sum of the gross column. With parts net 100/VAT 23 and
        // net 50/VAT 4, the row shows 150.00 and 27.00.
        AddCell(builder, 36, preview.Parts.Sum(x => x.Net).ToString("N2"), true, strong: true);
        AddCell(builder, 37, preview.Parts.Sum(x => x.Vat).ToString("N2"), true, strong: true);
        AddCell(builder, 38, preview.Amount.ToString("N2"), true, strong: true);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Listed only when earlier advances exist, with their total followed by the comma-joined
        // numbers of those documents.
        if (preview.AdvancedBefore > 0)
        {
            builder.OpenElement(40, "p");
            builder.AddContent(41, L["Finance.OrderPayment.AdvancedBefore"].Value);
            builder.AddContent(42, ": ");
            builder.AddContent(43, preview.AdvancedBefore.ToString("N2"));
            builder.AddContent(44, " (");
            builder.AddContent(45, string.Join(", ", preview.PreviousNumbers));
            builder.AddContent(46, ")");
            builder.CloseElement();
        }

        if (preview.CoversOrder)
        {
            builder.OpenElement(47, "p");
            builder.AddAttribute(48, "class", "app-hint");
            builder.AddContent(49, L["Finance.OrderPayment.AdvanceCoversOrder"].Value);
            builder.CloseElement();
        }

        OpenField(builder, 50, fullWidth: false);
        AddLabel(builder, 53, "label", "Sales.Document.IssuedAt");
        builder.OpenComponent<SfDatePicker<DateOnly?>>(54);
        // Issue dates run from 60 days before the payment's ReceivedOn up to today. A payment
        // received today therefore allows any date in the last 60 days; an empty value falls back
        // to the today placeholder.
        builder.AddComponentParameter(55, "Max", Today.ToDateTime(TimeOnly.MinValue));
        builder.AddComponentParameter(56, "Min", preview.ReceivedOn.AddDays(-60).ToDateTime(TimeOnly.MinValue));
        builder.AddComponentParameter(57, "Placeholder", L["Finance.OrderPayment.Today"].Value);
        builder.AddComponentParameter(58, "ShowClearButton", true);
        builder.AddComponentParameter(59, "Value", _advanceRequest.IssueDate);
        builder.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _advanceRequest.IssueDate = v));
        builder.AddComponentParameter(61, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _advanceRequest.IssueDate));
        builder.CloseComponent();
        builder.CloseElement();

        // This field's div stays open over the notes box, the extension slot and the optional
        // button, and is closed only at the end of the method.
        OpenField(builder, 70, fullWidth: false);
        AddLabel(builder, 73, "label", "Sales.Document.Notes");
        builder.OpenComponent<SfTextBox>(74);
        builder.AddComponentParameter(75, "Multiline", true);
        // The note length limit comes from SalesDocumentNotes, the same type that merges in the
        // order note below.
        builder.AddComponentParameter(76, "MaxLength", SalesDocumentNotes.MaxLength);
        builder.AddComponentParameter(77, "Value", _advanceRequest.Notes);
        builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _advanceRequest.Notes = v));
        builder.AddComponentParameter(79, "ValueExpression", (Expression<Func<string>>)(() => _advanceRequest.Notes));
        builder.CloseComponent();

        // Passes _notesSlot as the slot parameters, so the slot's components receive the
        // advance-invoice document type.
        builder.OpenComponent<ExtensionSlot>(80);
        builder.AddComponentParameter(81, "Name", "sales.document.notes");
        builder.AddComponentParameter(82, "Parameters", (IDictionary<string, object?>)_notesSlot);
        builder.CloseComponent();

        // Shown only when the order has a non-empty note. Clicking it replaces the notes with the
        // result of SalesDocumentNotes.With on the current notes and that order note.
        if (preview.OrderNote is { Length: > 0 } note)
        {
            builder.OpenComponent<SfButton>(83);
            builder.AddComponentParameter(84, "type", "button");
            builder.AddComponentParameter(85, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => _advanceRequest.Notes = SalesDocumentNotes.With(_advanceRequest.Notes, note)));
            builder.AddComponentParameter(87, "ChildContent", Text("Sales.Document.NotesFromOrder"));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lokalny podgląd zamówienia sprzedaży — tylko pola potrzebne, żeby ustalić,
    /// czy zamówienie jest już zamknięte.
    /// </summary>
    private sealed record SalesOrderSnapshotLite(Guid Id, string Number, SalesOrderStatus Status);
}
