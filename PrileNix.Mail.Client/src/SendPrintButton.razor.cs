/*
 * Renders a button that, when clicked, fetches a mail compose template for the given Definition
 * and RecordId from the server, then opens a compose dialog prefilled with it. The dialog is
 * rendered next to the button, and its instance is captured into _compose during rendering.
 * SendAsync therefore needs a render to have happened before any click.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client;

public class SendPrintButton : PluginComponentBase
{
    private ComposeDialog? _compose;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2 = __builder;
        __builder2.OpenComponent<SfButton>(0);
        __builder2.AddComponentParameter(1, "IconCss", (object) "e-icons e-send");
        __builder2.AddComponentParameter(2, "OnClick", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object) this, new Func<Task>(SendAsync))));
        __builder2.AddAttribute(3, "ChildContent", (RenderFragment) (__builder3 =>
        {
          Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4 = __builder3;
          __builder4.AddContent(4, (string) this.L["Mail.SendDocument"]);
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(5, "\n");
        __builder2.OpenComponent<ComposeDialog>(6);
        // Stores the rendered dialog instance. SendAsync dereferences it with !, so it must be set
        // before the button is clicked.
        __builder2.AddComponentReferenceCapture(7, (Action<object>) (__value => this._compose = (ComposeDialog) __value));
        __builder2.CloseComponent();
    }

    [Parameter]
    public string Definition { get; set; } = "";

    [Parameter]
    public Guid RecordId { get; set; }

    private async Task SendAsync()
    {
        MailComposeTemplate? template = null;
        // The dialog opens only when TryAsync returns true and a template was actually assigned. A
        // null response leaves the dialog closed.
        if (await TryAsync(async () =>
        {
            // Definition is escaped so that slashes or spaces stay inside one path segment.
            MailComposeTemplate dto = await Api.GetAsync<MailComposeTemplate>(
                $"api/mail/compose/print/{Uri.EscapeDataString(Definition)}/{RecordId}");
            template = dto;
        }) && template is not null)
        {
            // ToList gives the request its own lists, separate from the template's collections.
            await _compose!.OpenAsync(new SendMailRequest
            {
                To = template.To,
                Subject = template.Subject,
                Body = template.Body,
                Prints = template.Prints.ToList(),
                Links = template.Links.ToList()
            });
        }
    }
}
