using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client;
using PrileNix.Fiscal.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Client;

/// <summary>
/// Plugs the receipts printer choice into Sales' document composition page.
///
/// <para>Sales asks, it does not need to know what the answer means: the host page carries this
/// component in its <c>HostContributions</c> bucket and passes the point of sale, the kind of
/// document being composed, and whether the customer has a fiscal identity. The component then
/// decides whether a second receipt printer means anything <b>right now</b> — which is
/// <see cref="Prints"/> — and whether there is a real choice to offer, which is <see cref="Shown"/>.
/// While either is false it renders nothing, so a host that supports this component but has a
/// single printer behaves exactly as one without it.</para>
///
/// <para>The printer and the device it is attached to are the fiscal client's to say
/// (DIP-fiscal): Sales carries only the chosen id, forwarded verbatim with the issue.</para>
/// </summary>
public class ReceiptPrinterChoice : PrileNix.Contracts.Client.PluginComponentBase
{
    /// <summary>
    /// Per-browser, per-point memory of the cashier's receipts printer choice.
    ///
    /// <para>Scoped to the point of sale (the printers belong to it), stored in the browser's
    /// localStorage — device-local, never round-tripped to the server (Business Rule 9). It is only
    /// ever a default: the printer is still chosen explicitly on every receipt.</para>
    /// </summary>
    private const string StorageKey = "fiscal.receipt-printer.";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When Shown is false the component renders nothing at all.
        if (Shown)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "app-field");
            __builder.OpenElement(2, "label");
            __builder.AddContent(3, L["Fiscal.ReceiptPrinter"]);
            __builder.CloseElement();
            __builder.OpenComponent<SfDropDownList<Guid, FiscalPointPrinterDto>>(4);
            // Shown has already required a non-null list with more than one printer, so _printers
            // is set here.
            __builder.AddComponentParameter(5, "DataSource", (IEnumerable<FiscalPointPrinterDto>)_printers!.Printers);
            // Selected falls back to the default, then the first printer. Printers[0] exists
            // because Shown requires a count above one.
            __builder.AddComponentParameter(6, "Value", Selected);
            __builder.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<Guid>(this, ChooseAsync));
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(9);
                // Maps the dropdown's value to the printer Id and its visible text to Name.
                fields.AddComponentParameter(10, "Value", "Id");
                fields.AddComponentParameter(11, "Text", "Name");
                fields.CloseComponent();
                fields.OpenComponent<DropDownListTemplates<FiscalPointPrinterDto>>(12);
                fields.AddAttribute(13, "ItemTemplate", (RenderFragment<FiscalPointPrinterDto>)(p => item =>
                {
                    item.OpenElement(14, "span");
                    item.AddContent(15, p.Name);
                    item.CloseElement();
                    // Marks the point's default printer in the list so the cashier sees which one
                    // applies without a choice.
                    if (p.IsDefault)
                    {
                        item.OpenElement(16, "small");
                        item.AddAttribute(17, "class", "app-muted");
                        item.AddMarkupContent(18, " – ");
                        item.AddContent(19, L["Fiscal.Default"]);
                        item.CloseElement();
                    }
                }));
                fields.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    /// <summary>The point of sale of the document being composed; the printers are its.</summary>
    [Parameter] public Guid? PointOfSaleId { get; set; }

    /// <summary>What is being issued — a receipt only prints with an associated invoice (BR 9).</summary>
    [Parameter] public SalesDocumentType DocumentType { get; set; }

    /// <summary>
    /// The customer's fiscal identity.
    /// <para>For an Invoice nothing of it is needed: the customer has one or the composer could not
    /// be confirmed. For a Consumer Invoice it decides whether the receipt is the document that
    /// carries the sale — and so whether the point's
    /// <see cref="FiscalPointPrintersDto.ReceiptForConsumerInvoice">settings</see> apply at all.</para>
    /// </summary>
    [Parameter] public string? CustomerTaxId { get; set; }

    /// <summary>
    /// The cashier's current choice, so the component can show it even after a remount: the host
    /// page carries this component in its own bucket of contributions, and a bucket that mounts
    /// only once the receipt kind is final (after the sale is confirmed) would otherwise forget
    /// what was chosen and default to the first printer. Two-way bound like the sibling pickers.
    /// </summary>
    [Parameter] public Guid? ReceiptPrinterId { get; set; }

    /// <summary>Announces the choice to the host so it is forwarded with the issue.</summary>
    [Parameter] public EventCallback<Guid?> OnReceiptPrinterChosen { get; set; }

    /// <summary>
    /// Whether a receipt will follow THIS issue — the answer to "does the cashier's printer choice
    /// mean anything". Re-evaluated on every parameter change because the document type changes as
    /// the cashier switches buttons.
    /// </summary>
    // As the server's FiscalService.ReceiptPrinterAsync: a receipt always prints, an invoice only
    // for a buyer without a tax number when the settings ask for it.
    private bool Prints =>
        DocumentType == SalesDocumentType.Receipt ||
        (DocumentType == SalesDocumentType.Invoice &&
         string.IsNullOrWhiteSpace(CustomerTaxId) &&
         _printers?.ReceiptForConsumerInvoice == true);

    /// <summary>
    /// Whether there is actually a choice to offer: a receipt will print (<see cref="Prints"/>) and
    /// the point has more than one printer. A single printer never asks a question; no printer
    /// means nothing prints and there is nothing to show.
    /// </summary>
    private bool Shown =>
        _printers?.Printers is { Count: > 1 } && Prints;

    /// <summary>
    /// The printer currently shown AND carried to the issue — explicitly chosen, else the point's
    /// default, else the first. Falling back transparently is what lets the host carry this
    /// component the whole time, mounted before the receipt kind is even known, and hand the issue
    /// whatever it shows: when no receipt prints the value is ignored, so the composer outrunning
    /// the document type can never mis-set the issue.
    /// </summary>
    private Guid Selected =>
        _printers!.Printers.FirstOrDefault(p => p.Id == ReceiptPrinterId)?.Id
        ?? _printers.Printers.FirstOrDefault(p => p.IsDefault)?.Id
        ?? _printers.Printers[0].Id;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private FiscalPointPrintersDto? _printers;
    private Guid? _loadedPoint;

    /// <summary>
    /// Reloads only when the point of sale changes, so later parameter sets keep the list and the
    /// choice. On first set with no point, _loadedPoint and PointOfSaleId are both null, so nothing
    /// loads and nothing is announced.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The choice is per point of sale, so a point change reloads the list and resets the
        // selection instead of carrying one point's printer into another.
        if (_loadedPoint != PointOfSaleId)
        {
            // Recorded before any await, so a parameter set arriving mid-load with the same point
            // does not start a second load.
            _loadedPoint = PointOfSaleId;
            // Cleared before fetching so Shown stays false while loading and when the load leaves
            // no list. This keeps the previous point's printers from showing.
            _printers = null;
            if (PointOfSaleId is not { } pointId)
            {
                // With no point there are no printers, so the host's choice is cleared and no
                // fetch is attempted.
                await OnReceiptPrinterChosen.InvokeAsync(null);
                return;
            }

            await TryAsync(async () =>
            {
                var loaded = await Api.GetAsync<FiscalPointPrintersDto>(
                    $"api/fiscal/points/{pointId}/printers");
                // A load for a point that is no longer current is dropped.
                if (_loadedPoint == pointId) _printers = loaded;
            });

            // The remembered printer stays only a default: it is announced as the choice only when
            // it is an EXISTING printer of the point (a remembered one that is gone must not become
            // the cashier's selection), otherwise the choice is cleared.
            var remembered = await RememberedAsync(pointId);
            // The point changed while loading, so the newer load announces the choice.
            if (_loadedPoint != pointId) return;
            // A remembered id that is not among the loaded printers, or any id when nothing
            // loaded, announces null rather than a stale printer.
            await OnReceiptPrinterChosen.InvokeAsync(
                _printers?.Printers.Any(p => p.Id == remembered) == true ? remembered : null);
        }
    }

    private async Task ChooseAsync(Guid printerId)
    {
        if (PointOfSaleId is { } pointId)
        {
            try
            {
                // The key is the prefix followed by the point id, so each point remembers its own
                // printer. The Guid's string form round-trips through Guid.TryParse in
                // RememberedAsync.
                await JS.InvokeVoidAsync("localStorage.setItem",
                    StorageKey + pointId, printerId.ToString());
            }
            catch (JSException) { }
        }

        // Announced even when storage failed. Remembering is only a default, but the current
        // choice must still reach the issue.
        await OnReceiptPrinterChosen.InvokeAsync(printerId);
    }

    /// <summary>The cashier's remembered printer for this point, if any and it still parses.</summary>
    private async Task<Guid?> RememberedAsync(Guid pointId)
    {
        try
        {
            var raw = await JS.InvokeAsync<string?>("localStorage.getItem", StorageKey + pointId);
            // A missing item (null) or an unparseable value both yield null, meaning nothing
            // remembered.
            return Guid.TryParse(raw, out var id) ? id : null;
        }
        catch (JSException)
        {
            // Storage being unavailable counts as nothing remembered rather than failing the load.
            return null;
        }
    }
}
