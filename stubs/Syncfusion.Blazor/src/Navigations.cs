// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Navigations): tabs — a strip of tab buttons and the
// selected item's content.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Navigations;

/// <summary>When the tab contents are built: Dynamic (on selection) or Init (all at once, kept).</summary>
public enum ContentLoad { Dynamic, Init }

public class SfTab : SfBase
{
    [Parameter] public int SelectedItem { get; set; }
    [Parameter] public EventCallback<int> SelectedItemChanged { get; set; }
    /// <summary>
    /// Defaults to Dynamic as in Syncfusion, but this stub's ContentLoad has no Demand value, which
    /// Syncfusion offers to build each tab on its first selection and then keep it.
    /// </summary>
    [Parameter] public ContentLoad LoadOn { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal List<TabItem> Items { get; } = [];
    internal int Selected { get; private set; }
    private int? _appliedItem;
    private StandInPart? _strip;

    internal void Refresh() => _strip?.Refresh();

    protected override void OnParametersSet()
    {
        if (_appliedItem == SelectedItem) return;
        _appliedItem = SelectedItem;
        Selected = SelectedItem;
    }

    /// <summary>
    /// A change of tab raises only SelectedItemChanged here; Syncfusion also raises Selecting,
    /// which can cancel the change, and Selected after it.
    /// </summary>
    private async Task SelectAsync(int index)
    {
        if (index == Selected) return;
        Selected = index;
        await SelectedItemChanged.InvokeAsync(index);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", Css("e-control e-tab e-lib", CssClass));
        Splat(b, 2);
        b.OpenComponent<StandInPart>(3);
        b.AddComponentParameter(4, "Content", (RenderFragment)RenderStrip);
        b.AddComponentReferenceCapture(5, p => _strip = (StandInPart)p);
        b.CloseComponent();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "e-content");
        b.OpenComponent<CascadingValue<SfTab>>(8);
        b.AddComponentParameter(9, "Value", this);
        b.AddComponentParameter(10, "IsFixed", true);
        b.AddComponentParameter(11, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderStrip(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-tab-header e-toolbar-items");
        b.AddAttribute(2, "role", "tablist");
        for (var i = 0; i < Items.Count; i++)
        {
            var index = i;
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "role", "tab");
            b.AddAttribute(6, "class", Css("e-toolbar-item", index == Selected ? "e-active" : null));
            b.AddAttribute(7, "aria-selected", index == Selected ? "true" : "false");
            b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(index)));
            if (Items[i].HeaderIcon is { } icon)
            {
                b.OpenElement(9, "span");
                b.AddAttribute(10, "class", Css("e-tab-icon", icon));
                b.CloseElement();
            }
            b.OpenElement(11, "span");
            b.AddAttribute(12, "class", "e-tab-text");
            b.AddContent(13, Items[i].HeaderText);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TabItems : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

/// <summary>One tab: its ChildContent holds the <see cref="TabHeader"/>, ContentTemplate the page.</summary>
public class TabItem : SfBase, IDisposable
{
    [CascadingParameter] private SfTab? Tab { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? ContentTemplate { get; set; }

    internal string? HeaderText { get; private set; }
    internal string? HeaderIcon { get; private set; }

    internal void SetHeader(string? text, string? icon)
    {
        if (HeaderText == text && HeaderIcon == icon) return;
        (HeaderText, HeaderIcon) = (text, icon);
        Tab?.Refresh();
    }

    protected override void OnInitialized()
    {
        Tab?.Items.Add(this);
        Tab?.Refresh();
    }

    public void Dispose()
    {
        Tab?.Items.Remove(this);
        Tab?.Refresh();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<TabItem>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
        if (Tab is null) return;
        var active = Tab.Items.IndexOf(this) == Tab.Selected;
        if (!active && Tab.LoadOn != ContentLoad.Init) return;
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", Css("e-item", active ? "e-active" : null));
        b.AddAttribute(6, "role", "tabpanel");
        b.AddAttribute(7, "style", active ? null : "display:none");
        b.AddContent(8, ContentTemplate);
        b.CloseElement();
    }
}

public class TabHeader : SfBase
{
    [CascadingParameter] private TabItem? Item { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? IconCss { get; set; }
    protected override void OnParametersSet() => Item?.SetHeader(Text, IconCss);
}
