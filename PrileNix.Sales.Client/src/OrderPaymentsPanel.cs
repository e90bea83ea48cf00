/*
 * Shows an order's prepayments, with dialogs to record a new one, refund the unused part of one,
 * or issue an advance invoice for it. OnParametersSetAsync reads three permission flags and then
 * LoadAsync fetches the payment summary, plus the payment-method options the first time they are
 * needed. BuildRenderTree draws the summary and table from that state. Each dialog is open while
 * one field is set: `_receiveOpen` for receiving, `_refunding` for refunds, `_advanceFor` for
 * advances. A successful post clears that field and calls LoadAsync again, so the table always
 * shows the server's figures after a change.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// The customer's prepayments on the order page: what was paid in advance, how much is left to pay
/// and where each money movement came from. A received prepayment is recorded here with its method and
/// can be returned to the customer — even before anything was issued on it. When the order has a
/// currency the panel says so instead of showing the totals and taking new payments.
/// </summary>
public class OrderPaymentsPanel : PluginComponentBase
{
    /// <summary>
    /// Last summary from the server. It is null before the first load and after an ApiException;
    /// then only the hidden dialogs are rendered.
    /// </summary>
    SalesOrderPaymentsDto? _payments;
    /// <summary>
    /// Payment-method options for the dropdown and for MethodName. They are fetched once and kept
    /// across reloads.
    /// </summary>
    List<SelectOption<string>> _methods = [];

    /// <summary>
    /// Open state of the receive dialog. The receive dialog is the only one with a separate flag;
    /// the other two are open while their selected payment is non-null.
    /// </summary>
    bool _receiveOpen;
    /// <summary>
    /// Form model for the receive dialog. OpenReceive replaces it each time, so values from an
    /// earlier attempt do not carry over.
    /// </summary>
    ReceiveSalesOrderPaymentRequest _receive = new();
    /// <summary>
    /// The payment being refunded. Non-null means the refund dialog is visible.
    /// </summary>
    SalesOrderPaymentDto? _refunding;
    /// <summary>
    /// Refund form model. OpenRefund pre-fills it with the payment's full remaining amount.
    /// </summary>
    RefundSalesOrderPaymentRequest _refund = new();
    /// <summary>
    /// Shared by all three dialogs. It disables their submit buttons while a post is in flight, so
    /// a double click cannot send the same request twice.
    /// </summary>
    bool _busy;

    /// <summary>
    /// All three flags are false until OnParametersSetAsync finishes, so action buttons stay hidden
    /// during the first render.
    /// </summary>
    bool _canRegister, _canRevert, _canIssue;

    // Issuing the advance invoice of a prepayment.
    SalesOrderPaymentDto? _advanceFor;
    /// <summary>
    /// Server-computed preview of the advance invoice. While it is null, the dialog body is empty
    /// and its submit button is disabled.
    /// </summary>
    AdvancePreviewDto? _preview;
    /// <summary>
    /// Issue date and notes sent with the advance request. It is reset each time the dialog opens.
    /// </summary>
    IssueSalesAdvanceRequest _advanceRequest = new();

    /// <summary>
    /// Setting this triggers OnParametersSetAsync, which loads the payments for the new order.
    /// </summary>
    [Parameter] public Guid OrderId { get; set; }

    /// <summary>
    /// The local calendar date. It is compared against advance-invoice deadlines to choose the
    /// overdue or due badge.
    /// </summary>
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Sequence numbers are fixed literals for each source position, as Blazor's diffing expects.
    /// The ones inside the payment loop repeat on every row, which is correct because they mark the
    /// same place in code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null summary or a disabled one renders no heading, totals, table or buttons. The three
        // dialogs below are still emitted so their state can drive visibility.
        if (_payments is { Enabled: true } payments)
        {
            builder.OpenElement(0, "h3");
            builder.AddContent(1, L["Sales.OrderPayment.Title"].Value);
            builder.CloseElement();

            // Paid and to-pay totals appear only for orders without a currency. Orders with a
            // currency get the message near the end of the section instead.
            if (payments.Currency is null)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "app-summary");
                builder.OpenElement(4, "div");
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "app-label");
                builder.AddContent(7, L["Sales.OrderPayment.Paid"].Value);
                builder.CloseElement();
                builder.OpenElement(8, "strong");
                // "N2" formats with group separators and two decimals in the current culture; for
                // example, 1234.5 shows as 1,234.50 in an English culture.
                builder.AddContent(9, payments.Paid.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(10, "div");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "app-label");
                builder.AddContent(13, L["Sales.OrderPayment.ToPay"].Value);
                builder.CloseElement();
                builder.AddContent(14, payments.ToPay.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // With no payments, the table and its header are left out entirely rather than shown
            // empty.
            if (payments.Payments.Count > 0)
            {
                builder.OpenElement(15, "table");
                builder.AddAttribute(16, "class", "app-lines");
                builder.OpenElement(17, "thead");
                builder.OpenElement(18, "tr");
                builder.OpenElement(19, "th");
                builder.AddContent(20, L["Common.Date"].Value);
                builder.CloseElement();
                builder.OpenElement(21, "th");
                builder.AddAttribute(22, "class", "app-number");
                builder.AddContent(23, L["Sales.Payment.Amount"].Value);
                builder.CloseElement();
                builder.OpenElement(24, "th");
                builder.AddAttribute(25, "class", "app-number");
                builder.AddContent(26, L["Sales.OrderPayment.Unused"].Value);
                builder.CloseElement();
                builder.OpenElement(27, "th");
                builder.AddContent(28, L["Sales.Customer.PaymentMethod"].Value);
                builder.CloseElement();
                builder.OpenElement(29, "th");
                builder.AddContent(30, L["Sales.Payment.Note"].Value);
                builder.CloseElement();
                builder.OpenElement(31, "th");
                builder.AddContent(32, L["Sales.OrderPayment.AdvanceInvoice"].Value);
                builder.CloseElement();
                builder.OpenElement(33, "th");
                // This last header cell is left blank; it sits above the per-row action buttons.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(34, "tbody");
                foreach (var payment in payments.Payments)
                {
                    builder.OpenElement(35, "tr");
                    builder.OpenElement(36, "td");
                    // The "d" format is the culture's short date pattern.
                    builder.AddContent(37, payment.Date.ToString("d"));
                    builder.CloseElement();
                    builder.OpenElement(38, "td");
                    builder.AddAttribute(39, "class", "app-number");
                    builder.AddContent(40, payment.Amount.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(41, "td");
                    builder.AddAttribute(42, "class", "app-number");
                    // Remaining is the part of the payment not yet used. The refund and
                    // issue-advance buttons below appear only while it is above zero.
                    builder.AddContent(43, payment.Remaining.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(44, "td");
                    // MethodName turns the stored method code into its display text, falling back
                    // to the code itself.
                    builder.AddContent(45, MethodName(payment.PaymentMethod));
                    builder.CloseElement();
                    builder.OpenElement(46, "td");
                    builder.AddContent(47, payment.Note);
                    builder.CloseElement();

                    builder.OpenElement(48, "td");
                    // An issued advance invoice wins over the reminder badge: the row links to the
                    // document and shows its number.
                    if (payment.AdvanceInvoiceId is { } invoiceId)
                    {
                        builder.OpenComponent<InternalLink>(49);
                        // The link target is built from the invoice id alone.
                        builder.AddComponentParameter(50, "Href", $"sales/documents/{invoiceId}");
                        builder.AddAttribute(51, "ChildContent", (RenderFragment)(b => b.AddContent(52, payment.AdvanceInvoiceNumber)));
                        builder.CloseComponent();
                    }
                    else if (payment.NeedsAdvanceInvoice && DocumentTypes.IsEnabled("sales.advance_invoice"))
                    {
                        // The comparison is strictly before today, so a deadline equal to today
                        // still gets the warning badge, and only the next day turns it red.
                        var overdue = payment.AdvanceInvoiceDeadline < Today;
                        builder.OpenElement(53, "span");
                        builder.AddAttribute(54, "class", overdue ? "app-badge app-badge-danger" : "app-badge app-badge-warning");
                        builder.AddContent(55, L[overdue ? "Sales.OrderPayment.AdvanceOverdue" : "Sales.OrderPayment.AdvanceDue"].Value);
                        builder.AddContent(56, " ");
                        builder.AddContent(57, payment.AdvanceInvoiceDeadline.ToString("d"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(58, "td");
                    // CanIssueAdvance combines permissions, the enabled document type, the
                    // payment's state and whether the order is open.
                    if (CanIssueAdvance(payment))
                    {
                        builder.OpenComponent<SfButton>(59);
                        builder.AddComponentParameter(60, "CssClass", "e-small e-flat");
                        builder.AddComponentParameter(61, "IconCss", "e-icons e-file-new");
                        // Each foreach iteration has its own `payment` variable, so every row's
                        // button opens the dialog for that row's payment.
                        builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdvance(payment)));
                        builder.AddAttribute(63, "ChildContent", (RenderFragment)(b => b.AddContent(64, L["Sales.OrderPayment.IssueAdvance"].Value)));
                        builder.CloseComponent();
                    }
                    // Refunding needs only the revert permission and some unused amount. It does
                    // not depend on an advance invoice existing or on the order being open.
                    if (_canRevert && payment.Remaining > 0)
                    {
                        builder.OpenComponent<SfButton>(65);
                        builder.AddComponentParameter(66, "CssClass", "e-small e-flat");
                        builder.AddComponentParameter(67, "IconCss", "e-icons e-undo");
                        builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRefund(payment)));
                        builder.AddAttribute(69, "ChildContent", (RenderFragment)(b => b.AddContent(70, L["Sales.OrderPayment.Refund"].Value)));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // An order with a currency shows this message, with the currency code passed to the
            // localized text, and never offers the receive button.
            if (payments.Currency is { } currency)
            {
                builder.OpenElement(71, "p");
                builder.AddAttribute(72, "class", "app-message");
                builder.AddContent(73, L["Sales.OrderPayment.InCurrency", currency].Value);
                builder.CloseElement();
            }
            else if (_canRegister && !payments.Closed)
            {
                // Reached only without a currency, with the register permission, and while the
                // order is not closed.
                builder.OpenComponent<SfButton>(74);
                builder.AddComponentParameter(75, "CssClass", "e-small e-success");
                builder.AddComponentParameter(76, "IconCss", "e-icons e-sum");
                builder.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReceive));
                builder.AddAttribute(78, "ChildContent", (RenderFragment)(b => b.AddContent(79, L["Sales.OrderPayment.Receive"].Value)));
                builder.CloseComponent();
            }
        }

        // Receiving a prepayment.
        builder.OpenComponent<SfDialog>(80);
        // The dialogs are rendered outside the Enabled check and exist on every render. Their
        // Visible parameter decides what the user sees.
        builder.AddComponentParameter(81, "IsModal", true);
        builder.AddComponentParameter(82, "Width", "480px");
        builder.AddComponentParameter(83, "ShowCloseIcon", true);
        builder.AddComponentParameter(84, "Visible", _receiveOpen);
        // Writing back the dialog's own visibility changes means the close icon also clears
        // `_receiveOpen`, and the next render does not reopen it.
        builder.AddComponentParameter(85, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _receiveOpen = v));
        builder.AddAttribute(86, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(87);
            dialog.AddAttribute(88, "Header", (RenderFragment)(b => b.AddContent(89, L["Sales.OrderPayment.Receive"].Value)));
            dialog.AddAttribute(90, "Content", (RenderFragment)(b =>
            {
                b.OpenElement(91, "div");
                b.AddAttribute(92, "class", "app-form-columns");

                b.OpenElement(93, "div");
                b.AddAttribute(94, "class", "app-field");
                b.OpenElement(95, "label");
                b.AddAttribute(96, "class", "app-label");
                b.AddContent(97, L["Sales.Payment.Amount"].Value);
                b.CloseElement();
                b.OpenComponent<SfNumericTextBox<decimal>>(98);
                b.AddComponentParameter(99, "ShowSpinButton", false);
                // A minimum of zero together with the save button's `Amount <= 0` check means only
                // positive amounts can be submitted.
                b.AddComponentParameter(100, "Min", 0m);
                b.AddComponentParameter(101, "Format", "N2");
                b.AddComponentParameter(102, "Decimals", (int?)2);
                b.AddComponentParameter(103, "ValidateDecimalOnType", true);
                b.AddComponentParameter(104, "Value", _receive.Amount);
                b.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _receive.Amount = v));
                b.AddComponentParameter(106, "ValueExpression", (Expression<Func<decimal>>)(() => _receive.Amount));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(107, "div");
                b.AddAttribute(108, "class", "app-field");
                b.OpenElement(109, "label");
                b.AddAttribute(110, "class", "app-label");
                b.AddContent(111, L["Common.Date"].Value);
                b.CloseElement();
                b.OpenComponent<SfDatePicker<DateOnly?>>(112);
                // Future dates cannot be picked. Clearing the picker leaves Date null in the
                // request, and the placeholder text is shown in its place.
                b.AddComponentParameter(113, "Max", DateTime.Today);
                b.AddComponentParameter(114, "Placeholder", L["Sales.Payment.Today"].Value);
                b.AddComponentParameter(115, "ShowClearButton", true);
                b.AddComponentParameter(116, "Value", _receive.Date);
                b.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _receive.Date = v));
                b.AddComponentParameter(118, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _receive.Date));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(119, "div");
                b.AddAttribute(120, "class", "app-field");
                b.AddAttribute(121, "style", "grid-column: 1 / -1");
                b.OpenElement(122, "label");
                b.AddAttribute(123, "class", "app-label");
                b.AddContent(124, L["Sales.Customer.PaymentMethod"].Value);
                b.CloseElement();
                b.OpenComponent<SfDropDownList<string, SelectOption<string>>>(125);
                // The cast selects the IEnumerable overload the dropdown's DataSource expects.
                b.AddComponentParameter(126, "DataSource", (IEnumerable<SelectOption<string>>)_methods);
                b.AddComponentParameter(127, "ShowClearButton", true);
                b.AddComponentParameter(128, "Value", _receive.PaymentMethod);
                b.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _receive.PaymentMethod = v));
                b.AddComponentParameter(130, "ValueExpression", (Expression<Func<string>>)(() => _receive.PaymentMethod));
                b.AddAttribute(131, "ChildContent", (RenderFragment)(fields =>
                {
                    // Maps the dropdown onto SelectOption's Value and Text properties, so the
                    // request stores the option's value code.
                    fields.OpenComponent<DropDownListFieldSettings>(132);
                    fields.AddComponentParameter(133, "Value", "Value");
                    fields.AddComponentParameter(134, "Text", "Text");
                    fields.CloseComponent();
                }));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(135, "div");
                b.AddAttribute(136, "class", "app-field");
                b.AddAttribute(137, "style", "grid-column: 1 / -1");
                b.OpenElement(138, "label");
                b.AddAttribute(139, "class", "app-label");
                b.AddContent(140, L["Sales.Payment.Note"].Value);
                b.CloseElement();
                b.OpenComponent<SfTextBox>(141);
                b.AddComponentParameter(142, "Value", _receive.Note);
                b.AddComponentParameter(143, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _receive.Note = v));
                b.AddComponentParameter(144, "ValueExpression", (Expression<Func<string>>)(() => _receive.Note));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(145, "div");
                b.AddAttribute(146, "class", "app-field");
                b.AddAttribute(147, "style", "grid-column: 1 / -1");
                b.OpenComponent<SfCheckBox<bool>>(148);
                b.AddComponentParameter(149, "Label", L["Sales.OrderPayment.InvoiceRequested"].Value);
                b.AddComponentParameter(150, "Checked", _receive.InvoiceRequested);
                // Sent as part of the receive request.
                b.AddComponentParameter(151, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _receive.InvoiceRequested = v));
                b.AddComponentParameter(152, "CheckedExpression", (Expression<Func<bool>>)(() => _receive.InvoiceRequested));
                b.CloseComponent();
                b.CloseElement();

                b.CloseElement();
            }));
            dialog.AddAttribute(153, "FooterTemplate", (RenderFragment)(b =>
            {
                b.OpenComponent<SfButton>(154);
                b.AddComponentParameter(155, "CssClass", "e-primary");
                // Disabled while any post is running, or while the amount is zero or negative.
                b.AddComponentParameter(156, "Disabled", _busy || _receive.Amount <= 0);
                b.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReceiveAsync));
                b.AddAttribute(158, "ChildContent", (RenderFragment)(c => c.AddContent(159, L["Common.Save"].Value)));
                b.CloseComponent();
                b.OpenComponent<SfButton>(160);
                // Cancel only closes the dialog. The entered values stay in `_receive` until the
                // next OpenReceive replaces them.
                b.AddComponentParameter(161, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _receiveOpen = false));
                b.AddAttribute(162, "ChildContent", (RenderFragment)(c => c.AddContent(163, L["Common.Cancel"].Value)));
                b.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();

        // Refunding the unused part of a prepayment.
        builder.OpenComponent<SfDialog>(164);
        // Visibility is derived from the selected payment, so one field both chooses the payment
        // and opens the dialog.
        builder.AddComponentParameter(165, "Visible", _refunding is not null);
        // Only the closing direction is handled. Opening happens solely through OpenRefund, which
        // sets `_refunding`.
        builder.AddComponentParameter(166, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v =>
        {
            if (!v)
            {
                _refunding = null;
            }
        }));
        builder.AddComponentParameter(167, "IsModal", true);
        builder.AddComponentParameter(168, "Width", "440px");
        builder.AddComponentParameter(169, "ShowCloseIcon", true);
        builder.AddAttribute(170, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(171);
            dialog.AddAttribute(172, "Header", (RenderFragment)(b => b.AddContent(173, L["Sales.OrderPayment.Refund"].Value)));
            dialog.AddAttribute(174, "Content", (RenderFragment)(b =>
            {
                b.OpenElement(175, "div");
                b.AddAttribute(176, "class", "app-form-columns");

                b.OpenElement(177, "div");
                b.AddAttribute(178, "class", "app-field");
                b.OpenElement(179, "label");
                b.AddAttribute(180, "class", "app-label");
                b.AddContent(181, L["Sales.Payment.Amount"].Value);
                b.CloseElement();
                b.OpenComponent<SfNumericTextBox<decimal>>(182);
                b.AddComponentParameter(183, "ShowSpinButton", false);
                b.AddComponentParameter(184, "Min", 0m);
                // The refund cannot exceed the payment's remaining amount. The `?? 0m` covers
                // renders while no payment is selected, because the dialog is always rendered.
                b.AddComponentParameter(185, "Max", _refunding?.Remaining ?? 0m);
                b.AddComponentParameter(186, "Format", "N2");
                b.AddComponentParameter(187, "Decimals", (int?)2);
                b.AddComponentParameter(188, "ValidateDecimalOnType", true);
                b.AddComponentParameter(189, "Value", _refund.Amount);
                b.AddComponentParameter(190, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _refund.Amount = v));
                b.AddComponentParameter(191, "ValueExpression", (Expression<Func<decimal>>)(() => _refund.Amount));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(192, "div");
                b.AddAttribute(193, "class", "app-field");
                b.OpenElement(194, "label");
                b.AddAttribute(195, "class", "app-label");
                b.AddContent(196, L["Common.Date"].Value);
                b.CloseElement();
                b.OpenComponent<SfDatePicker<DateOnly?>>(197);
                b.AddComponentParameter(198, "Max", DateTime.Today);
                b.AddComponentParameter(199, "Placeholder", L["Sales.Payment.Today"].Value);
                b.AddComponentParameter(200, "ShowClearButton", true);
                b.AddComponentParameter(201, "Value", _refund.Date);
                b.AddComponentParameter(202, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _refund.Date = v));
                b.AddComponentParameter(203, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _refund.Date));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(204, "div");
                b.AddAttribute(205, "class", "app-field");
                b.AddAttribute(206, "style", "grid-column: 1 / -1");
                b.OpenElement(207, "label");
                b.AddAttribute(208, "class", "app-label");
                b.AddContent(209, L["Sales.Payment.Note"].Value);
                b.CloseElement();
                b.OpenComponent<SfTextBox>(210);
                b.AddComponentParameter(211, "Value", _refund.Note);
                b.AddComponentParameter(212, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _refund.Note = v));
                b.AddComponentParameter(213, "ValueExpression", (Expression<Func<string>>)(() => _refund.Note));
                b.CloseComponent();
                b.CloseElement();

                b.CloseElement();

                // When the payment already has an advance invoice, a hint carrying that invoice
                // number is shown under the form.
                if (_refunding?.AdvanceInvoiceNumber is { } invoiceNumber)
                {
                    b.OpenElement(214, "p");
                    b.AddAttribute(215, "class", "app-hint");
                    b.AddContent(216, L["Sales.OrderPayment.RefundCorrects", invoiceNumber].Value);
                    b.CloseElement();
                }
            }));
            dialog.AddAttribute(217, "FooterTemplate", (RenderFragment)(b =>
            {
                b.OpenComponent<SfButton>(218);
                b.AddComponentParameter(219, "CssClass", "e-warning");
                // The warning style marks this submit button; like the others it is blocked while
                // busy or for a non-positive amount.
                b.AddComponentParameter(220, "Disabled", _busy || _refund.Amount <= 0);
                b.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefundAsync));
                b.AddAttribute(222, "ChildContent", (RenderFragment)(c => c.AddContent(223, L["Sales.OrderPayment.Refund"].Value)));
                b.CloseComponent();
                b.OpenComponent<SfButton>(224);
                // Clearing the selected payment hides the dialog through the Visible binding
                // above.
                b.AddComponentParameter(225, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _refunding = null));
                b.AddAttribute(226, "ChildContent", (RenderFragment)(c => c.AddContent(227, L["Common.Cancel"].Value)));
                b.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();

        // Issuing the advance invoice of a prepayment.
        builder.OpenComponent<SfDialog>(228);
        // Open while a payment is selected; OpenAdvance sets it, and close, cancel and a
        // successful issue clear it.
        builder.AddComponentParameter(229, "Visible", _advanceFor is not null);
        builder.AddComponentParameter(230, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v =>
        {
            if (!v)
            {
                _advanceFor = null;
            }
        }));
        builder.AddComponentParameter(231, "IsModal", true);
        builder.AddComponentParameter(232, "Width", "600px");
        builder.AddComponentParameter(233, "ShowCloseIcon", true);
        builder.AddAttribute(234, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(235);
            dialog.AddAttribute(236, "Header", (RenderFragment)(b => b.AddContent(237, L["Sales.OrderPayment.IssueAdvance"].Value)));
            dialog.AddAttribute(238, "Content", (RenderFragment)(b =>
            {
                // The body stays empty until the preview request completes, and stays empty if it
                // failed, because OpenAdvance nulls `_preview` first.
                if (_preview is not { } preview)
                {
                    return;
                }

                b.OpenElement(239, "div");
                b.AddAttribute(240, "class", "app-summary");
                b.OpenElement(241, "div");
                b.OpenElement(242, "span");
                b.AddAttribute(243, "class", "app-label");
                b.AddContent(244, L["Sales.Document.Order"].Value);
                b.CloseElement();
                // Order number, customer, gross total and received date all come from the preview,
                // not from the row.
                b.AddContent(245, preview.OrderNumber);
                b.CloseElement();
                b.OpenElement(246, "div");
                b.OpenElement(247, "span");
                b.AddAttribute(248, "class", "app-label");
                b.AddContent(249, L["Sales.Customer"].Value);
                b.CloseElement();
                b.AddContent(250, preview.CustomerName);
                b.CloseElement();
                b.OpenElement(251, "div");
                b.OpenElement(252, "span");
                b.AddAttribute(253, "class", "app-label");
                b.AddContent(254, L["Sales.Order.GrossTotal"].Value);
                b.CloseElement();
                b.AddContent(255, preview.OrderGross.ToString("N2"));
                b.CloseElement();
                b.OpenElement(256, "div");
                b.OpenElement(257, "span");
                b.AddAttribute(258, "class", "app-label");
                b.AddContent(259, L["Sales.Advance.ReceivedOn"].Value);
                b.CloseElement();
                b.AddContent(260, preview.ReceivedOn.ToString("d"));
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(261, "table");
                b.AddAttribute(262, "class", "app-lines");
                b.OpenElement(263, "thead");
                b.OpenElement(264, "tr");
                b.OpenElement(265, "th");
                b.AddAttribute(266, "class", "app-number");
                b.AddContent(267, L["Sales.Order.VatRate"].Value);
                b.CloseElement();
                b.OpenElement(268, "th");
                b.AddAttribute(269, "class", "app-number");
                b.AddContent(270, L["Sales.Line.NetValue"].Value);
                b.CloseElement();
                b.OpenElement(271, "th");
                b.AddAttribute(272, "class", "app-number");
                b.AddContent(273, L["Sales.Line.VatValue"].Value);
                b.CloseElement();
                b.OpenElement(274, "th");
                b.AddAttribute(275, "class", "app-number");
                b.AddContent(276, L["Sales.Line.GrossValue"].Value);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(277, "tbody");
                // One row per part returned by the server; the split and the amounts are not
                // computed on this side.
                foreach (var part in preview.Parts)
                {
                    b.OpenElement(278, "tr");
                    b.OpenElement(279, "td");
                    b.AddAttribute(280, "class", "app-number");
                    // "0.##" drops trailing zeros, so a rate of 23.00 shows as 23% and 8.50 as
                    // 8.5%.
                    b.AddContent(281, part.VatRate.ToString("0.##"));
                    b.AddContent(282, "%");
                    b.CloseElement();
                    b.OpenElement(283, "td");
                    b.AddAttribute(284, "class", "app-number");
                    b.AddContent(285, part.Net.ToString("N2"));
                    b.CloseElement();
                    b.OpenElement(286, "td");
                    b.AddAttribute(287, "class", "app-number");
                    b.AddContent(288, part.Vat.ToString("N2"));
                    b.CloseElement();
                    b.OpenElement(289, "td");
                    b.AddAttribute(290, "class", "app-number");
                    b.AddContent(291, part.Gross.ToString("N2"));
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(292, "div");
                b.AddAttribute(293, "class", "app-field");
                b.OpenElement(294, "label");
                b.AddAttribute(295, "class", "app-label");
                b.AddContent(296, L["Sales.Document.IssuedAt"].Value);
                b.CloseElement();
                b.OpenComponent<SfDatePicker<DateOnly?>>(297);
                // Issue dates run from sixty days before the received day up to today. The
                // DateOnly is converted to a DateTime at midnight because the picker's Min takes a
                // DateTime.
                b.AddComponentParameter(298, "Max", DateTime.Today);
                b.AddComponentParameter(299, "Min", preview.ReceivedOn.AddDays(-60).ToDateTime(TimeOnly.MinValue));
                b.AddComponentParameter(300, "Placeholder", L["Sales.Payment.Today"].Value);
                b.AddComponentParameter(301, "ShowClearButton", true);
                b.AddComponentParameter(302, "Value", _advanceRequest.IssueDate);
                b.AddComponentParameter(303, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _advanceRequest.IssueDate = v));
                b.AddComponentParameter(304, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _advanceRequest.IssueDate));
                b.CloseComponent();
                b.CloseElement();

                // The notes editor gets the document type and the order's own note; its value
                // flows into `_advanceRequest.Notes`.
                b.OpenComponent<NotesField>(305);
                b.AddComponentParameter(306, "Type", SalesDocumentType.AdvanceInvoice);
                b.AddComponentParameter(307, "OrderNote", preview.OrderNote);
                b.AddComponentParameter(308, "Value", _advanceRequest.Notes);
                b.AddComponentParameter(309, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _advanceRequest.Notes = v));
                b.CloseComponent();
            }));
            dialog.AddAttribute(310, "FooterTemplate", (RenderFragment)(b =>
            {
                b.OpenComponent<SfButton>(311);
                b.AddComponentParameter(312, "CssClass", "e-primary");
                // Issuing needs a loaded preview, so a failed or pending preview request leaves
                // the button disabled.
                b.AddComponentParameter(313, "Disabled", _busy || _preview is null);
                b.AddComponentParameter(314, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueAdvanceAsync));
                b.AddAttribute(315, "ChildContent", (RenderFragment)(c => c.AddContent(316, L["Sales.OrderPayment.IssueAdvance"].Value)));
                b.CloseComponent();
                b.OpenComponent<SfButton>(317);
                b.AddComponentParameter(318, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _advanceFor = null));
                b.AddAttribute(319, "ChildContent", (RenderFragment)(c => c.AddContent(320, L["Common.Cancel"].Value)));
                b.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter set, so permissions are re-checked and data reloaded whenever
    /// OrderId or other parameters change. The awaits run one after another, and LoadAsync runs
    /// only after the flags are set.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _canRegister = await HasPermissionAsync("sales.payments.register");
        _canRevert = await HasPermissionAsync("sales.payments.revert");
        _canIssue = await HasPermissionAsync("sales.documents.issue");
        await LoadAsync();
    }

    /// <summary>
    /// True only when all of these hold: register and issue permissions, the advance-invoice type
    /// enabled, no invoice yet, an unused amount, and a loaded order that is not closed. A null
    /// `_payments` fails the final pattern.
    /// </summary>
    bool CanIssueAdvance(SalesOrderPaymentDto payment) =>
        _canRegister && _canIssue && DocumentTypes.IsEnabled("sales.advance_invoice") &&
        payment.AdvanceInvoiceId is null && payment.Remaining > 0 && _payments is { Closed: false };

    async Task LoadAsync()
    {
        try
        {
            // A new summary replaces the old one; this replacement is what refreshes the table
            // after each successful action.
            _payments = await Api.GetAsync<SalesOrderPaymentsDto>($"api/sales/orders/{OrderId}/payments");

            // Options are skipped for disabled panels and fetched only while the list is empty. If
            // the server returns no options, they are requested again on the next load.
            if (_payments.Enabled && _methods.Count == 0)
            {
                // Each option keeps its server value and gets display text through FormText.Option
                // with the localizer.
                _methods = (await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods")))
                    .Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            }
        }
        catch (PrileNix.Contracts.Client.ApiException)
        {
            // Only ApiException is caught. The panel then hides its content, and any other
            // exception propagates to the caller.
            _payments = null;
        }
    }

    void OpenReceive()
    {
        // The amount defaults to what is still to pay, or to zero if no summary is loaded. That
        // zero keeps the save button disabled until the user enters an amount.
        _receive = new ReceiveSalesOrderPaymentRequest { Amount = _payments?.ToPay ?? 0 };
        _receiveOpen = true;
    }

    void OpenRefund(SalesOrderPaymentDto payment)
    {
        // The form is filled before the payment is selected, so the dialog shows the correct
        // amount and maximum on the render that opens it.
        _refund = new RefundSalesOrderPaymentRequest { Amount = payment.Remaining };
        _refunding = payment;
    }

    /// <summary>
    /// Opens the advance invoice dialog for one prepayment and loads its preview from the server.
    /// </summary>
    async Task OpenAdvance(SalesOrderPaymentDto payment)
    {
        // Clearing the old preview and request before selecting the payment stops the dialog from
        // showing another payment's figures while the new preview loads.
        _preview = null;
        _advanceRequest = new IssueSalesAdvanceRequest();
        _advanceFor = payment;

        // No success message key is passed here. If TryAsync does not complete the assignment,
        // `_preview` stays null and the dialog offers nothing to issue.
        await TryAsync(async () => _preview = await Api.GetAsync<AdvancePreviewDto>(
            $"api/sales/order-payments/{payment.Id}/advance"));
    }

    /// <summary>
    /// The `finally` clears `_busy` even if the post throws, so the buttons cannot stay disabled.
    /// </summary>
    async Task ReceiveAsync()
    {
        _busy = true;
        try
        {
            // Only the success path closes the dialog and reloads. On failure the dialog stays
            // open with the user's input intact.
            if (await TryAsync(() => Api.PostAsync($"api/sales/orders/{OrderId}/payments", _receive), "Sales.OrderPayment.Received"))
            {
                _receiveOpen = false;
                await LoadAsync();
            }
        }
        finally { _busy = false; }
    }

    async Task RefundAsync()
    {
        // The payment is copied to a local before awaiting, so the request still has its id if
        // `_refunding` is cleared by cancel or close during the post.
        var payment = _refunding;
        if (payment is null)
        {
            // Guards against a click arriving after the dialog was closed.
            return;
        }

        _busy = true;
        try
        {
            // Posts to the payment's own refund endpoint with the amount, date and note from
            // `_refund`.
            if (await TryAsync(() => Api.PostAsync($"api/sales/order-payments/{payment.Id}/refund", _refund), "Sales.OrderPayment.Refunded"))
            {
                // Clearing the selection closes the dialog before the reload runs.
                _refunding = null;
                await LoadAsync();
            }
        }
        finally { _busy = false; }
    }

    async Task IssueAdvanceAsync()
    {
        // Same local copy as in RefundAsync, so a close during the post does not lose the payment
        // id.
        var payment = _advanceFor;
        if (payment is null)
        {
            return;
        }

        _busy = true;
        try
        {
            // The returned IssuedAdvanceDocument is not used here. Success is read only from
            // TryAsync's result, and the reload then shows the new invoice link in the row.
            if (await TryAsync(() => Api.PostAsync<IssuedAdvanceDocument>($"api/sales/order-payments/{payment.Id}/advance", _advanceRequest),
                    "Sales.OrderPayment.AdvanceIssued"))
            {
                _advanceFor = null;
                await LoadAsync();
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// A null code gives an empty cell, and a code missing from `_methods` is shown as the raw
    /// code. The raw code also appears before the options have loaded.
    /// </summary>
    string MethodName(string? code) => code is null ? "" : _methods.FirstOrDefault(m => m.Value == code)?.Text ?? code;
}
