/*
 * Renders the help table of contents as a nav of chapter links grouped by area, highlights the
 * current chapter and reports clicks through OnOpen. GroupBy keeps each area's chapters in Toc
 * order, and the areas are sorted by their lowest chapter Order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Help;

namespace PrileNix.Client.Layout;

/// <summary>The help drawer's chapters, grouped by area; the areas follow the order of
/// their first chapter.</summary>
public class HelpContents : ComponentBase
{
    [Parameter, EditorRequired] public HelpTocDto Toc { get; set; } = null!;
    [Parameter] public string? Current { get; set; }
    [Parameter] public EventCallback<string> OnOpen { get; set; }

    [Inject] private IStringLocalizer L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "app-help-contents");
        builder.AddAttribute(2, "aria-label", L["Help.Contents"].Value);

        // An area whose chapters have orders 3 and 7 comes after an area with a chapter of order
        // 1, since the areas sort by 3 and 1.
        foreach (IGrouping<string, HelpChapterSummaryDto> area in Toc.Chapters
                     .GroupBy(c => c.AreaKey)
                     .OrderBy(g => g.Min(c => c.Order)))
        {
            builder.OpenElement(3, "h3");
            // The area key is looked up in the localizer to get the heading text.
            builder.AddContent(4, L[area.Key].Value);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n        ");
            builder.OpenElement(6, "ul");
            foreach (HelpChapterSummaryDto chapter in area)
            {
                builder.OpenElement(7, "li");
                builder.OpenElement(8, "a");
                builder.AddAttribute(9, "href", "help/" + chapter.Key);
                // A null class leaves the attribute off, so only the current chapter's link
                // carries a class.
                builder.AddAttribute(10, "class", chapter.Key == Current ? "app-help-current" : null);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OnOpen.InvokeAsync(chapter.Key)));
                // The default is suppressed only when a handler is bound; without OnOpen the link
                // navigates to help/ plus the chapter key as usual.
                builder.AddEventPreventDefaultAttribute(12, "onclick", OnOpen.HasDelegate);
                builder.AddContent(13, chapter.Title);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
