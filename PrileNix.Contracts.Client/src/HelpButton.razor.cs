/*
 * Small "?" button that opens help for the given Key through IHelp.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Client;

public class HelpButton : ComponentBase
{
    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private IHelp Help { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public string Key { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // type="button" keeps a click from submitting an enclosing form.
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "app-help-button");
        // The tooltip and the accessible name both use the localized Help.Open text.
        builder.AddAttribute(3, "title", L["Help.Open"].Value);
        builder.AddAttribute(4, "aria-label", L["Help.Open"].Value);
        // Each click calls Help.Open with the Key current at that moment.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Help.Open(Key); }));
        builder.AddContent(6, "?");
        builder.CloseElement();
    }
}
