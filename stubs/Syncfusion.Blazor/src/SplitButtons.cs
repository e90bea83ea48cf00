// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.SplitButtons): a button opening a menu of items;
// choosing one raises ItemSelected with the item.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.SplitButtons;

public class MenuEventArgs
{
    public DropDownMenuItem Item { get; set; } = default!;
}

public class SfDropDownButton : SfBase
{
    [Parameter] public string? Content { get; set; }
    [Parameter] public string? IconCss { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal DropDownButtonEvents? Events { get; set; }
    internal bool IsOpen { get; private set; }

    /// <summary>
    /// Choosing an item raises only ItemSelected here; Syncfusion also raises its OnClose and
    /// Closed events as the popup shuts.
    /// </summary>
    internal async Task SelectAsync(DropDownMenuItem item)
    {
        IsOpen = false;
        if (Events is not null) await Events.ItemSelected.InvokeAsync(new MenuEventArgs { Item = item });
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-dropdown-btn-wrapper");
        b.AddAttribute(2, "style", "position:relative;display:inline-block");
        b.OpenElement(3, "button");
        b.AddAttribute(4, "type", "button");
        b.AddAttribute(5, "class", Css("e-control e-dropdown-btn e-btn e-lib", CssClass));
        b.AddAttribute(6, "disabled", Disabled);
        b.AddAttribute(7, "aria-haspopup", "true");
        b.AddAttribute(8, "aria-expanded", IsOpen ? "true" : "false");
        // The menu opens and closes only by click; there is no arrow-key movement between items or
        // Esc to close, as Syncfusion has.
        b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IsOpen = !IsOpen));
        b.AddEventStopPropagationAttribute(10, "onclick", true);
        Splat(b, 11);
        if (IconCss is not null)
        {
            b.OpenElement(12, "span");
            b.AddAttribute(13, "class", Css("e-btn-icon", IconCss));
            b.CloseElement();
        }
        b.AddContent(14, Content);
        if (CssClass?.Contains("e-caret-hide") != true)
        {
            b.OpenElement(15, "span");
            b.AddAttribute(16, "class", "e-caret");
            b.AddContent(17, "▾");
            b.CloseElement();
        }
        b.CloseElement();
        if (IsOpen)
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "e-popup-backdrop");
            b.AddAttribute(20, "style", "position:fixed;inset:0;z-index:1100");
            b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IsOpen = false));
            b.AddEventStopPropagationAttribute(22, "onclick", true);
            b.CloseElement();
        }
        b.OpenComponent<CascadingValue<SfDropDownButton>>(23);
        b.AddComponentParameter(24, "Value", this);
        b.AddComponentParameter(25, "IsFixed", true);
        b.AddComponentParameter(26, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
    }
}

public class DropDownButtonEvents : SfBase
{
    [CascadingParameter] private SfDropDownButton? Button { get; set; }
    [Parameter] public EventCallback<MenuEventArgs> ItemSelected { get; set; }

    protected override void OnInitialized()
    {
        if (Button is not null) Button.Events = this;
    }
}

/// <summary>The menu: shown while its button is open.</summary>
public class DropDownMenuItems : SfBase
{
    [CascadingParameter] private SfDropDownButton? Button { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Button?.IsOpen != true) return;
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", "e-dropdown-popup e-popup e-popup-open e-ul");
        b.AddAttribute(2, "role", "menu");
        b.AddAttribute(3, "style", "position:absolute;right:0;top:100%;z-index:1101");
        b.AddContent(4, ChildContent);
        b.CloseElement();
    }
}

public class DropDownMenuItem : SfBase
{
    [CascadingParameter] private SfDropDownButton? Button { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? IconCss { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Separator { get; set; }
    [Parameter] public Dictionary<string, object>? HtmlAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "li");
        if (Separator)
        {
            b.AddAttribute(1, "class", "e-separator");
            b.AddAttribute(2, "role", "separator");
            b.CloseElement();
            return;
        }
        b.AddMultipleAttributes(3, HtmlAttributes?.Where(a => a.Key != "class"));
        b.AddAttribute(4, "class", Css("e-item", Disabled ? "e-disabled" : null, HtmlAttributes?.GetValueOrDefault("class") as string));
        b.AddAttribute(5, "role", "menuitem");
        b.AddAttribute(7, "aria-disabled", Disabled ? "true" : null);
        if (!Disabled && Button is not null)
            b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Button.SelectAsync(this)));
        b.AddEventStopPropagationAttribute(12, "onclick", true);
        if (IconCss is not null)
        {
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", Css("e-menu-icon", IconCss));
            b.CloseElement();
        }
        b.AddContent(11, Text);
        b.CloseElement();
    }
}
