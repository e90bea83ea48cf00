using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Help;

namespace PrileNix.Client.Layout;

/// <summary>The search results in the help panel — one line
/// per chapter with its area and a fragment of the text; a click asks the
/// panel to open the chapter.</summary>
public class HelpSearchResults : ComponentBase
{
    [Inject] private IStringLocalizer L { get; set; } = null!;

    /// <summary>The chapters to show, best match first.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<HelpSearchHitDto> Hits { get; set; } = [];

    /// <summary>Called with the chapter's URL key.</summary>
    [Parameter]
    public EventCallback<string> OnOpen { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reached only while the panel is searching, so an empty list means the query matched
        // nothing.
        if (Hits.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Help.NothingFound"].Value);
            builder.CloseElement();
            return;
        }
        builder.OpenElement(3, "ul");
        builder.AddAttribute(4, "class", "app-help-hits");
        foreach (var hit in Hits)
        {
            builder.OpenElement(5, "li");
            builder.OpenElement(6, "a");
            // The href keeps the link usable as an ordinary link to the full help page.
            builder.AddAttribute(7, "href", "help/" + hit.Link);
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(hit.Link)));
            // The browser follows the href only when no OnOpen handler is set; otherwise the panel
            // opens the chapter in place.
            builder.AddEventPreventDefaultAttribute(9, "onclick", OnOpen.HasDelegate);
            builder.AddContent(10, hit.Title);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "app-message");
            // AreaKey is a localization key, not display text.
            builder.AddContent(14, L[hit.AreaKey].Value);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "app-help-snippet");
            // Added as text, so the snippet is escaped, unlike chapter HTML.
            builder.AddContent(18, hit.Snippet);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
