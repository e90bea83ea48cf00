/*
 * Shows a customer's mail correspondence with a new-message button above it. The list is a
 * Correspondence component bound to kind "customer" and CustomerId, and its reference is captured
 * so the button can reach its compose dialog. The button first looks up the customer to prefill
 * the recipient. It then opens the compose dialog with a link back to the customer, so mail sent
 * from it belongs to this list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Mail.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Client;

public class CustomerCorrespondence : PluginComponentBase
{
    [Parameter] public Guid CustomerId { get; set; }
    /// <summary>
    /// Set by the reference capture during render; NewAsync depends on it.
    /// </summary>
    private Correspondence? _list;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(2);
        builder.AddComponentParameter(3, "IconCss", "e-icons e-plus");
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAsync));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, (string)L["Mail.NewMessage"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Correspondence>(8);
        builder.AddComponentParameter(9, "Kind", "customer");
        builder.AddComponentParameter(10, "TargetId", CustomerId);
        builder.AddComponentReferenceCapture(11, component => _list = (Correspondence)component);
        builder.CloseComponent();
    }

    private async Task NewAsync()
    {
        CustomerDto? customer = null;
        // If the lookup does not set customer, or the customer has no email, To falls back to an
        // empty string.
        await TryAsync(async () => customer = await Api.GetAsync<CustomerDto>($"api/sales/customers/{CustomerId}"));
        // No attachments are offered, hence null. Both _list and its Compose must already exist
        // from a completed render.
        await _list!.Compose!.OpenAsync(new SendMailRequest
        {
            To = customer?.Email ?? "",
            Links = [new MailLinkRequest { Kind = "customer", TargetId = CustomerId }]
        }, null);
    }
}
