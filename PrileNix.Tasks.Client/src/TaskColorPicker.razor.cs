/*
 * Renders a radio group of color swatch buttons, one for each TaskColor value, and marks the one
 * equal to Value as checked. Clicking a swatch only raises ValueChanged with that color, so the
 * parent owns the selection and must pass the new value back for the highlight to move.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

/// <summary>
/// Color-swatch radio group for the task color.
/// </summary>
public class TaskColorPicker : PluginComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app-color-picker");
        __builder.AddAttribute(2, "role", "radiogroup");
        __builder.AddAttribute(3, "aria-label", (string)L["Tasks.Color"]);
        // Swatches follow the enum's declaration order, so a new TaskColor member gets a button
        // with no change here; the loop body reuses the same sequence numbers on each pass, as
        // Blazor expects for repeated content.
        foreach (TaskColor color in Enum.GetValues<TaskColor>())
        {
            // Selection comes only from the Value parameter, so exactly one swatch is checked when
            // Value is a defined member.
            bool selected = color == Value;
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "role", "radio");
            __builder.AddAttribute(7, "aria-checked", selected ? "true" : "false");
            __builder.AddAttribute(8, "title", L.Enum(color));
            __builder.AddAttribute(9, "aria-label", L.Enum(color));
            __builder.AddAttribute(10, "class", "app-color-swatch " + TaskColorCss.Of(color) + (selected ? " app-color-swatch-selected" : ""));
            // The lambda captures this pass's color, so each button reports its own value; the
            // component never writes Value itself.
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged.InvokeAsync(color)));
            // The None swatch gets an empty-set glyph so it is visible; the glyph is hidden from
            // screen readers because the aria-label already names the color.
            if (color == TaskColor.None)
            {
                __builder.AddMarkupContent(12, "<span aria-hidden=\"true\">∅</span>");
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>The selected color.</summary>
    [Parameter]
    public TaskColor Value { get; set; }

    /// <summary>Invoked when the selection changes.</summary>
    [Parameter]
    public EventCallback<TaskColor> ValueChanged { get; set; }
}
