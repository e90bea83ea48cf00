using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace PrileNix.Client.Pages.Admin;

/// <summary>Die eigenen Ansichten des Anwenders: die Ansichtsverwaltung, beschränkt auf die eigenen
/// Ansichten.</summary>
[Authorize(Policy = "Permission:core.views.customize")]
[Route("/views/mine")]
public class MyViews : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Reuses the views administration; Mine set to true limits it to the user's own views.
        __builder.OpenComponent<Views>(0);
        __builder.AddComponentParameter(1, "Mine", true);
        __builder.CloseComponent();
    }
}
