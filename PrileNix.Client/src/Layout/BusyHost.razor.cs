/*
 * Shows a live status panel for each in-progress item of the busy indicator: its text, the whole
 * seconds since it started, a longer-than-usual note from five seconds on, and a cancel button
 * when the item has one. The panel re-renders on the indicator's Changed event and on a one-second
 * timer while items exist, and Dispose undoes both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

public class BusyHost : ComponentBase, IDisposable
{
    /// <summary>
    /// Threshold in whole seconds, compared with the truncated elapsed value, so 4.9 s shows no
    /// note and 5.0 s does.
    /// </summary>
    private const int LongerAfter = 5;

    private System.Threading.Timer? _timer;

    [Inject]
    private IBusyIndicator Busy { get; set; } = default!;

    [Inject]
    private IStringLocalizer L { get; set; } = default!;



    protected override void OnInitialized()
    {
        Busy.Changed += OnChanged;
        // The first tick comes after one second, then one every second; a tick with no items skips
        // the render.
        _timer = new System.Threading.Timer(_ =>
        {
            if (Busy.Items.Count > 0)
                 InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);  // Repeated evaluations of the elapsed time.
    }

    /// <summary>
    /// The event may fire outside the renderer's context, so the render is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Busy.Changed -= OnChanged;
        _timer?.Dispose();
    }

protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
{
if ((Busy.Items.Count
) > 
0) {__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "app-busy-host");
__builder.AddAttribute(2, "role", "status");
__builder.AddAttribute(3, "aria-live", "polite");
foreach (var b in Busy.Items)
            {
                // The cast truncates, so an item started 7.8 s ago shows 7.
                var elapsed = (int)(DateTimeOffset.UtcNow - b.StartedAt).TotalSeconds;
__builder.OpenElement(4, "div");
__builder.AddAttribute(5, "class", "app-busy");
__builder.AddMarkupContent(6, "<span class=\"e-icons e-refresh app-spin\" aria-hidden=\"true\"></span>\n                ");
__builder.OpenElement(7, "span");
__builder.AddAttribute(8, "class", "app-busy-text");
__builder.AddContent(9, 
                    b.Text);
__builder.CloseElement();
__builder.AddMarkupContent(10, "\n                ");
__builder.OpenElement(11, "span");
__builder.AddAttribute(12, "class", "app-message");
__builder.AddContent(13, 
                    L["Busy.Seconds", elapsed]);
__builder.AddContent(14, elapsed >= LongerAfter ? " – " + L["Busy.LongerThanUsual"] : "");
__builder.CloseElement();
// The button appears only for items that supply a Cancel callback; binding it with this re-renders
// the host after the click.
if (b.Cancel is { } cancel) {__builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(15);
__builder.AddAttribute(16, "CssClass", "e-small e-flat");
__builder.AddAttribute(17, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
cancel)));
__builder.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.AddContent(19, 
                            L["Busy.Cancel"]);
}
));
__builder.CloseComponent();
}
__builder.CloseElement();
}
__builder.CloseElement();
}
}
}
