/*
 * Shows preview and XML buttons for the purchase invoice found by a KSeF number.
 * OnParametersSetAsync looks the number up only when it differs from the last one tried. An
 * ApiException leaves _purchase null, so no buttons render. Both buttons act on the purchase Id
 * captured when the tree is built.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Ksef.Contracts;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Ksef.Client;

/// <summary>
/// Przyciski przy numerze KSeF na formatce zakupu: podgląd i XML pobranej faktury
/// zakupowej. Gdy faktury o tym numerze nie ma, nic się nie pokazuje.
/// </summary>
public class KsefInvoiceButtons : PluginComponentBase
{
    private KsefPurchaseDto? _purchase;
    /// <summary>
    /// The last number looked up. It starts null, so the first parameter set always loads, even for
    /// an empty KsefNumber.
    /// </summary>
    private string? _loaded;

    [Parameter] public string KsefNumber { get; set; } = "";

    [Inject] private IPrintService Prints { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_purchase is { } purchase)
        {
            __builder.OpenElement(0, "div");
            __builder.OpenComponent<SfButton>(1);
            __builder.AddComponentParameter(2, "CssClass", "e-small e-flat");
            __builder.AddComponentParameter(3, "IconCss", "e-icons e-eye");
            // The preview is titled with the invoice number of the purchase found.
            __builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prints.ShowAsync("ksef.purchase", purchase.Id, purchase.InvoiceNumber)));
            __builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, (string)L["Ksef.Purchase.Preview"])));
            __builder.CloseComponent();
            __builder.AddMarkupContent(7, " ");
            __builder.OpenComponent<SfButton>(8);
            __builder.AddComponentParameter(9, "CssClass", "e-small e-flat");
            __builder.AddComponentParameter(10, "IconCss", "e-icons e-download");
            __builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => XmlAsync(purchase.Id)));
            __builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, "XML")));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (_loaded == KsefNumber)
        {
            return;
        }
        _loaded = KsefNumber;
        // Cleared before the request so buttons for the previous number disappear while the new
        // lookup is pending.
        _purchase = null;
        try
        {
            // The number is escaped because it forms a URL path segment.
            _purchase = await Api.GetAsync<KsefPurchaseDto>("api/ksef/purchases/by-number/" + Uri.EscapeDataString(KsefNumber));
        }
        catch (ApiException)
        {
            // brak faktury zakupowej o tym numerze — bez przycisków
        }
    }

    private Task XmlAsync(Guid id) => TryAsync(async () =>
    {
        // Same download path as the sales panel: the bytes are read as UTF-8 text and saved under
        // a fixed name.
        byte[] xml = await Api.GetBytesAsync($"api/ksef/purchases/{id}/xml");
        await Js.InvokeVoidAsync("prilenix.downloadText", "faktura-ksef.xml", System.Text.Encoding.UTF8.GetString(xml));
    });
}
