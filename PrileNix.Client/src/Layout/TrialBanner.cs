using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PrileNix.Client.Services;

namespace PrileNix.Client.Layout;

/// <summary>
/// Names the running trial copy and when it was copied, when there is one.
/// </summary>
public class TrialBanner : ComponentBase
{
    [Inject] private IStringLocalizer L { get; set; } = default!;
    [Inject] private AppVersion Version { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // No trial means no banner at all.
        var trial = Version.Trial;

        if (trial is not null)
        {
            __builder.OpenElement(0, "div");
            // Shares the test-database class so both banners look the same.
            __builder.AddAttribute(1, "class", "app-test-database");
            // A status announcement rather than an alert: there is no
            // interaction to go with it.
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "strong");
            // CopiedAt is shown in the browser's local time, in the culture's short date-and-time
            // format, or as a dash when unknown.
            __builder.AddContent(4, L["App.Trial", trial.Version, trial.CopiedAt?.LocalDateTime.ToString("g") ?? "–"]);
            __builder.CloseElement();
            __builder.AddContent(5, " ");
            __builder.AddContent(6, L["App.Trial.Hint"]);
            __builder.CloseElement();
        }
    }
}
