/*
 * Renders a Syncfusion button that shows a spinning icon, disables itself and ignores further
 * clicks while its click handler runs, so one click runs the handler once. The caller's Disabled
 * setting still applies when idle, and aria-busy reports the running state to assistive
 * technology.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Contracts.Client;

public class BusyButton : ComponentBase
{
    private bool _running;

    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? IconCss { get; set; }
    [Parameter] public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfButton>(0);
        builder.AddComponentParameter(1, "CssClass", CssClass);
        builder.AddComponentParameter(2, "IconCss", _running ? "e-icons e-refresh app-spin" : IconCss);
        builder.AddComponentParameter(3, "Disabled", Disabled || _running);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        builder.AddComponentParameter(5, "aria-busy", _running ? "true" : "false");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, ChildContent)));
        builder.CloseComponent();
    }

    private async Task ClickAsync()
    {
        // Catches a second click that arrives before the button has rerendered as disabled.
        if (_running) return;
        _running = true;
        // The finally clears the flag even when the handler throws, and the callback created with
        // this component as receiver rerenders it afterwards, restoring the normal icon.
        try { await OnClick.InvokeAsync(); }
        finally { _running = false; }
    }
}
