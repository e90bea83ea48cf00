/*
 * Draws a boolean as a span with the app-badge class and a color class, showing localized yes or
 * no text, both chosen by Value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>A boolean as a colored pill — the catalogs' "Is default" and kin.</summary>
public class YesNoBadge : ComponentBase
{
    [Inject] private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// Chooses both the text key and the color used.
    /// </summary>
    [Parameter, EditorRequired] public bool Value { get; set; }

    [Parameter] public string YesKey { get; set; } = "Common.Yes";

    [Parameter] public string NoKey { get; set; } = "Common.No";

    [Parameter] public BadgeColor YesColor { get; set; } = BadgeColor.Success;

    /// <summary>The tone of the false side.</summary>
    [Parameter] public BadgeColor NoColor { get; set; }

    /// <summary>
    /// Any color other than Success, Danger or Warning maps to an empty class, leaving the plain
    /// app-badge look. NoColor starts at BadgeColor's default value and goes through the same
    /// mapping.
    /// </summary>
    private string Css => (Value ? YesColor : NoColor) switch
    {
        BadgeColor.Success => "app-badge-success",
        BadgeColor.Danger => "app-badge-danger",
        BadgeColor.Warning => "app-badge-warning",
        _ => ""
    };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");

        __builder.AddAttribute(1, "class",  "app-badge " + Css);
        // The keys are looked up on every render, so a changed culture or key shows on the next
        // render.
        __builder.AddContent(2, (string?)L[Value ? YesKey : NoKey]);

        __builder.CloseElement();
    }
}
