/*
 * Renders a bare page frame with a trial banner, the page body inside a main element, and a toast
 * host, and re-renders it whenever the culture service reports a change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

/// <summary>Pages without the shell chrome.</summary>
public class EmptyLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ICultureService Culture { get; set; } = null!;

    /// <summary>
    /// Subscribing here and unsubscribing in Dispose stops the culture service's event from keeping
    /// a removed layout attached and re-rendering it.
    /// </summary>
    protected override void OnInitialized() => Culture.Changed += StateHasChanged;
    public void Dispose() => Culture.Changed -= StateHasChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TrialBanner>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n");
        builder.OpenElement(2, "main");
        builder.AddAttribute(3, "class", "app-empty");
        // Keyed by culture, so a language switch rebuilds the page.
        builder.SetKey(Culture.Current.Name);
        // Because of the key on the enclosing main element, a culture change replaces this body
        // instead of patching it in place.
        builder.AddContent(4, Body);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenComponent<ToastHost>(6);
        builder.CloseComponent();
    }
}
