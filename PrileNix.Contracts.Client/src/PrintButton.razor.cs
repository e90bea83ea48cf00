/*
 * Syncfusion button labelled with the localized Print.Print text. A click asks IPrintService to
 * show the print output for Definition and Id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Contracts.Client;

public class PrintButton : ComponentBase
{
    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private IPrintService Print { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public string Definition { get; set; } = "";

    [Parameter]
    [EditorRequired]
    public Guid Id { get; set; }

    [Parameter]
    public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfButton>(0);
        builder.AddComponentParameter(1, "CssClass", "e-small");
        // The click handler is bound to this component, so the component re-renders after
        // ShowAsync finishes.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAsync));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(4, L["Print.Print"].Value);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// With no Title, the localized Print.Preview text is passed as the title instead.
    /// </summary>
    private Task ShowAsync()
        => Print.ShowAsync(Definition, Id, Title ?? L["Print.Preview"]);
}
