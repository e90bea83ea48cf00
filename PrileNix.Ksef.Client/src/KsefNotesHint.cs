/*
 * Shows one sentence beside document notes saying whether invoices go to KSeF. The flag is fetched
 * once when the component initializes. It stays hidden while _sent is null, which holds before the
 * reply or after an ApiException, and for receipts, receipt returns and proformas.
 */
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Client;

/// <summary>
/// Jedno zdanie przy notatkach dokumentu o tym, czy faktury trafiają do KSeF.
/// </summary>
public class KsefNotesHint : PluginComponentBase
{
    /// <summary>
    /// Null means no answer yet or a failed request, and either way nothing renders.
    /// </summary>
    private bool? _sent;

    [Parameter] public SalesDocumentType DocumentType { get; set; }

    /// <summary>
    /// Fetched only at initialization, so later DocumentType changes re-render without a new
    /// request.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            KsefNotesInfo info = await Api.GetAsync<KsefNotesInfo>("api/ksef/notes");
            _sent = info.Sent;
        }
        catch (ApiException)
        {
            // brak informacji — zdanie się nie pokazuje
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Uses the same three excluded types as the sales document panel.
        if (_sent is { } sent && !(DocumentType is SalesDocumentType.Receipt or SalesDocumentType.ReceiptReturn or SalesDocumentType.Proforma))
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "app-message");
            __builder.AddContent(2, L[sent ? "Ksef.Notes.Sent" : "Ksef.Notes.NotSent"]);
            __builder.CloseElement();
        }
    }
}
