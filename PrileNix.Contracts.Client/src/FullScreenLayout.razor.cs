/*
 * Full-screen layout. It draws the shell's Top parts, then the page Body inside a main element,
 * then the shell's Hosts. It listens to ICultureService so that a culture change redraws the
 * layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PrileNix.Contracts.Client;

public class FullScreenLayout : LayoutComponentBase, IDisposable
{
    [Inject]
    private IShellParts Parts { get; set; } = null!;

    [Inject]
    private ICultureService Culture { get; set; } = null!;   //re-render on a culture change

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-fullscreen");
        foreach (var part in Parts.Top)
        {
            builder.OpenComponent<DynamicComponent>(2);
            builder.AddComponentParameter(3, "Type", part);
            builder.CloseComponent();
        }
        builder.OpenElement(4, "main");
        builder.AddAttribute(5, "class", "app-fullscreen-body");
        // The key is the culture name. When the culture changes, the main element and everything
        // in Body are thrown away and built again rather than diffed, so page components start
        // fresh.
        builder.SetKey(Culture.Current.Name);
        builder.AddContent(6, Body);
        builder.CloseElement();
        builder.CloseElement();
        foreach (var host in Parts.Hosts)
        {
            builder.OpenComponent<DynamicComponent>(7);
            builder.AddComponentParameter(8, "Type", host);
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
        => Culture.Changed += Changed;

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, since the event may fire from
    /// elsewhere.
    /// </summary>
    private void Changed()
        => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the culture service from holding and re-rendering a disposed layout.
    /// </summary>
    public void Dispose()
        => Culture.Changed -= Changed;
}
