/*
 * Shows a sales document's mail correspondence under a heading, with a button that sends the
 * document. The list is a Correspondence component bound to kind "sales.document" and DocumentId.
 * The button asks the server for a compose template for the document. That template supplies the
 * recipient, subject, body, print attachments and links. The compose dialog opens prefilled only
 * when the template arrives, so a failed or empty response leaves nothing open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Mail.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Client;

public class DocumentCorrespondence : PluginComponentBase
{
    [Parameter] public Guid DocumentId { get; set; }
    [Parameter] public SalesDocumentType? DocumentType { get; set; }
    private Correspondence? _list;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The heading and the send button. The warehouse kinds once left out here (delivery notes,
        // picking lists, goods receipts) are no SalesDocumentType, so every sales document gets them.
        builder.OpenElement(0, "h3");
        builder.AddContent(1, (string)L["Mail.Correspondence"]);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(5);
        builder.AddComponentParameter(6, "IconCss", "e-icons e-send");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, (string)L["Mail.SendDocument"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Correspondence>(10);
        // Uses the "sales.document" kind, so the list shows messages linked to this document.
        builder.AddComponentParameter(11, "Kind", "sales.document");
        builder.AddComponentParameter(12, "TargetId", DocumentId);
        // The captured list is the only route to the compose dialog used by SendAsync.
        builder.AddComponentReferenceCapture(13, component => _list = (Correspondence)component);
        builder.CloseComponent();
    }

    private async Task SendAsync()
    {
        MailComposeTemplate? template = null;
        // The null check runs only after a successful call, because && short-circuits; a null body
        // opens nothing.
        if (await TryAsync(async () => template = await Api.GetAsync<MailComposeTemplate>(
                $"api/mail/compose/document/{DocumentId}")) && template is not null)
        {
            // Prints and Links are copied into new lists for the request. Null means no existing
            // attachments to forward. The list and its compose dialog must have been rendered.
            await _list!.Compose!.OpenAsync(new SendMailRequest
            {
                To = template.To,
                Subject = template.Subject,
                Body = template.Body,
                Prints = template.Prints.ToList(),
                Links = template.Links.ToList()
            }, null);
        }
    }
}
