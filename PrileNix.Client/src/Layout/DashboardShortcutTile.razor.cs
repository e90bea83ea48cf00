using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Dashboard;

namespace PrileNix.Client.Layout;

public class DashboardShortcutTile : ComponentBase
{
    [Parameter, EditorRequired] public DashboardShortcutDto Shortcut { get; set; } = null!;
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string? Color { get; set; }

    /// <summary>Whether the tile can be clicked; an inactive tile is a plain box.</summary>
    [Parameter] public bool Active { get; set; } = true;

    /// <summary>Where a shortcut-created record goes, by the name of an <see cref="AfterCreate"/> value.</summary>
    [Parameter] public string? After { get; set; }
    /// <summary>
    /// A missing or unparsable After falls back to Stay; case is ignored, so "stay" and "Stay"
    /// parse the same.
    /// </summary>
    private AfterCreate AfterSaving => Enum.TryParse(After, true, out AfterCreate a) ? a : AfterCreate.Stay;
    /// <summary>
    /// A colour not in DashboardShortcuts.Colors, or none at all, renders as blue.
    /// </summary>
    private string Css => "app-shortcut app-shortcut-" + (DashboardShortcuts.Colors.Contains(Color) ? Color : "blue");

    [Inject] private ICreateWindows Windows { get; set; } = null!;

    /// <summary>
    /// The face is shared by the button, link and box forms, so all three look the same.
    /// </summary>
    private RenderFragment Face => builder =>
    {
        builder.AddMarkupContent(15, "\n        ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "app-shortcut-icon " + Shortcut.Icon);
        builder.AddAttribute(18, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "app-shortcut-title");
        builder.AddContent(22, Title);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n    ");
    };

    /// <summary>A create window when the shortcut has one, otherwise a link.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A button only when the shortcut names an action the create-window service has; an action
        // it lacks falls through to the plain link on Shortcut.Url.
        if (Active && Shortcut.Action is { } action && Windows.Has(action))
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", Css);
            builder.AddAttribute(3, "title", Title);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // After is read at click time, so a changed parameter applies to the next click.
                Windows.Open(action, AfterSaving);
            }));
            builder.AddContent(5, Face);
            builder.CloseElement();
            return;
        }

        if (Active)
        {
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "class", Css);
            builder.AddAttribute(8, "href", Shortcut.Url);
            builder.AddAttribute(9, "title", Title);
            builder.AddContent(10, Face);
            builder.CloseElement();
            return;
        }

        // An inactive tile has no href and no handler, so there is nothing to click.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", Css);
        builder.AddAttribute(13, "title", Title);
        builder.AddContent(14, Face);
        builder.CloseElement();
    }
}
