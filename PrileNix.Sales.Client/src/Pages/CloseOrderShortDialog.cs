/*
 * Shows a modal dialog that lists an order's still-open shipment lines, collects a shortage reason
 * code and an optional note for each, and posts them to close the order short. OpenAsync must run
 * first: it loads the active reasons and the shipment, builds one LineEdit per open line, and
 * makes the dialog visible. The render methods read the shared _lines, _reasons and _common state,
 * and the dropdown and textbox callbacks write the user's choices back into each LineEdit.
 * CloseAsync turns those edits into the request and, only on success, hides the dialog and raises
 * OnClosed.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Sevkiyat ekranındaki "Kısa kapat" penceresi: açık kalan her satır için sebep zorunludur. "Tümünde
/// uygula" ortak sebebi tüm satırlara yayar.
/// </summary>
public class CloseOrderShortDialog : PluginComponentBase
{
    /// <summary>
    /// Invoked only after the close-short post succeeds, never on cancel or when the dialog is
    /// dismissed.
    /// </summary>
    [Parameter]
    public EventCallback OnClosed { get; set; }

    /// <summary>
    /// Stays null until OpenAsync loads a shipment, so the header shows only the separator before
    /// then.
    /// </summary>
    private OrderShipmentDto? _shipment;
    /// <summary>
    /// Rebuilt on each successful OpenAsync, so edits left behind by a cancel are discarded on the
    /// next open.
    /// </summary>
    private List<LineEdit> _lines = new();
    /// <summary>
    /// Holds only active reasons and feeds both the common dropdown and every per-line dropdown.
    /// </summary>
    private List<ShortageReasonDto> _reasons = new();
    private string? _common;
    private bool _open;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddAttribute(1, "IsModal", true);
        builder.AddAttribute(2, "Width", "860px");
        builder.AddAttribute(3, "ShowCloseIcon", true);
        builder.AddAttribute(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself through the close icon; otherwise the
        // next render would push the stale true value back and reopen it.
        builder.AddAttribute(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _open = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)RenderHeader);
            dialog.AddAttribute(9, "Content", (RenderFragment)RenderContent);
            dialog.AddAttribute(10, "FooterTemplate", (RenderFragment)RenderFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.AddContent(0, L["Sales.Order.CloseShort"]);
        builder.AddMarkupContent(1, " – ");
        builder.AddContent(2, _shipment?.Number);
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "app-message");
        builder.AddContent(2, L["Sales.Shortage.Hint"]);
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-form-columns");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-field");
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "app-label");
        builder.AddContent(9, L["Sales.Shortage.ReasonForAll"]);
        builder.CloseElement();
        builder.OpenComponent<SfDropDownList<string, ShortageReasonDto>>(10);
        builder.AddAttribute(11, "DataSource", (IEnumerable<ShortageReasonDto>)_reasons);
        builder.AddAttribute(12, "Value", _common);
        builder.AddAttribute(13, "ShowClearButton", true);
        // Routed through SetAll instead of being assigned to _common directly, so picking a common
        // reason also overwrites every line's reason.
        builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => SetAll(value)));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderReasonFields);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "table");
        builder.AddAttribute(17, "class", "app-lines");
        builder.OpenElement(18, "thead");
        builder.OpenElement(19, "tr");
        builder.OpenElement(20, "th");
        builder.AddContent(21, L["Common.Code"]);
        builder.CloseElement();
        builder.OpenElement(22, "th");
        builder.AddContent(23, L["Common.Name"]);
        builder.CloseElement();
        builder.OpenElement(24, "th");
        builder.AddAttribute(25, "class", "app-number");
        builder.AddContent(26, L["Sales.Shipping.Ordered"]);
        builder.CloseElement();
        builder.OpenElement(27, "th");
        builder.AddAttribute(28, "class", "app-number");
        builder.AddContent(29, L["Sales.Order.Shipped"]);
        builder.CloseElement();
        builder.OpenElement(30, "th");
        builder.AddAttribute(31, "class", "app-number");
        builder.AddContent(32, L["Sales.Shortage.Missing"]);
        builder.CloseElement();
        builder.OpenElement(33, "th");
        builder.AddContent(34, L["Sales.Shortage.Reason"]);
        builder.AddContent(35, " *");
        builder.CloseElement();
        builder.OpenElement(36, "th");
        builder.AddContent(37, L["Sales.Shortage.Note"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "tbody");
        // Every row reuses the same sequence numbers, so Blazor matches rows to existing
        // components by their position in _lines.
        foreach (var line in _lines)
        {
            builder.OpenElement(39, "tr");

            builder.OpenElement(40, "td");
            builder.AddContent(41, line.Item.ProductCode);
            builder.CloseElement();

            builder.OpenElement(42, "td");
            builder.AddContent(43, line.Item.Name);
            builder.CloseElement();

            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "class", "app-number");
            // "0.####" keeps up to four decimals and drops trailing zeros, for example 12.5000
            // becomes "12.5" and 3 stays "3".
            builder.AddContent(46, line.Item.Ordered.ToString("0.####"));
            builder.AddContent(47, " ");
            builder.AddContent(48, line.Item.UnitName);
            builder.CloseElement();

            builder.OpenElement(49, "td");
            builder.AddAttribute(50, "class", "app-number");
            builder.AddContent(51, line.Item.Shipped.ToString("0.####"));
            builder.CloseElement();

            builder.OpenElement(52, "td");
            builder.AddAttribute(53, "class", "app-number");
            builder.OpenElement(54, "strong");
            // Shown in bold because this open quantity is what closing short gives up; OpenAsync
            // guarantees it is above zero.
            builder.AddContent(55, line.Item.Open.ToString("0.####"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(56, "td");
            builder.AddAttribute(57, "style", "width: 190px");
            builder.OpenComponent<SfDropDownList<string, ShortageReasonDto>>(58);
            builder.AddAttribute(59, "DataSource", (IEnumerable<ShortageReasonDto>)_reasons);
            builder.AddAttribute(60, "Value", line.Reason);
            // The lambda captures this iteration's line, so each dropdown writes only to its own
            // LineEdit.
            builder.AddAttribute(61, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => line.Reason = value));
            builder.AddAttribute(62, "ValueExpression", (Expression<Func<string?>>)(() => line.Reason));
            builder.AddAttribute(63, "ChildContent", (RenderFragment)RenderReasonFields);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(64, "td");
            builder.AddAttribute(65, "style", "width: 180px");
            builder.OpenComponent<SfTextBox>(66);
            // The note length is capped in the input by the shared sales shipping rule.
            builder.AddAttribute(67, "MaxLength", SalesShippingRules.MaxNote);
            builder.AddAttribute(68, "Value", line.Note);
            builder.AddAttribute(69, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => line.Note = value));
            builder.AddAttribute(70, "ValueExpression", (Expression<Func<string?>>)(() => line.Note));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared field mapping: the reason Code is the stored value and Name is the shown text, so
    /// LineEdit.Reason and _common hold codes.
    /// </summary>
    private static void RenderReasonFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropDownListFieldSettings>(0);
        builder.AddAttribute(1, "Value", "Code");
        builder.AddAttribute(2, "Text", "Name");
        builder.CloseComponent();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfButton>(0);
        builder.AddAttribute(1, "CssClass", "e-warning");
        // Re-evaluated on every render, so choosing the last missing reason enables the button;
        // with no lines at all, Any is false and the button is enabled unless a post is running.
        builder.AddAttribute(2, "Disabled", _busy || _lines.Any(l => string.IsNullOrEmpty(l.Reason)));
        builder.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, L["Sales.Order.CloseShort"])));
        builder.CloseComponent();

        builder.OpenComponent<SfButton>(6);
        // Only hides the dialog; nothing is posted and OnClosed is not raised.
        builder.AddAttribute(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, L["Common.Cancel"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Clears the common reason, then loads reasons and shipment inside TryAsync; the dialog opens
    /// only when that succeeded and a shipment came back, and StateHasChanged runs in every case so
    /// a failed load still re-renders.
    /// </summary>
    public async Task OpenAsync(Guid orderId)
    {
        _common = null;
        var ok = await TryAsync(async () =>
        {
            var all = await Api.GetAsync<List<ShortageReasonDto>>("api/sales/orders/shortage-reasons");
            // Inactive reasons are filtered out on the client.
            _reasons = all.Where(r => r.IsActive).ToList();
            _shipment = await Api.GetAsync<OrderShipmentDto>($"api/sales/orders/{orderId}/shipment");
        });

        // The property pattern checks for null and captures the shipment in one step.
        if (ok && _shipment is { } sh)
        {
            // Only lines with a positive open quantity get a row: ordered 10 and shipped 7 gives
            // open 3 and a row, while ordered 5 and shipped 5 gives none.
            _lines = sh.Lines
                .Where(l => l.Open > 0)
                .Select(l => new LineEdit(l))
                .ToList();
            _open = true;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Selecting a common reason copies it to every line; clearing the common dropdown sends null,
    /// which resets only _common and keeps each line's current reason.
    /// </summary>
    private void SetAll(string? reason)
    {
        _common = reason;
        if (reason is not null)
            _lines.ForEach(l => l.Reason = reason);
    }

    /// <summary>
    /// Sets _busy so the footer disables the confirm button while the post runs.
    /// </summary>
    private async Task CloseAsync()
    {
        _busy = true;
        try
        {
            // ReasonCode uses the null-forgiving operator because the confirm button stays
            // disabled while any line lacks a reason.
            var request = new CloseOrderShortRequest
            {
                Lines = _lines.Select(l => new CloseShortLineRequest
                {
                    ProductId = l.Item.ProductId,
                    ReasonCode = l.Reason!,
                    Note = l.Note,
                }).ToList(),
            };

            // When TryAsync reports failure, the dialog stays open with all edits intact so the
            // user can retry.
            if (await TryAsync(() => Api.PostAsync($"api/sales/orders/{_shipment!.OrderId}/close-short", request), "Sales.Order.ClosedShort"))
            {
                _open = false;
                await OnClosed.InvokeAsync();
            }
        }
        finally
        {
            // The finally block clears _busy even if an exception escapes, so the button cannot
            // stay disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Pairs a read-only shipment line with the user's editable reason code and note, which the
    /// bindings and CloseAsync read.
    /// </summary>
    private sealed class LineEdit
    {
        public LineEdit(OrderShipmentLineDto item)
        {
            Item = item;
        }

        public OrderShipmentLineDto Item { get; }
        public string? Reason { get; set; }
        public string? Note { get; set; }
    }
}
