// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Popups): the dialog, shown while Visible, with
// header/content/footer templates, footer buttons, a close icon, Esc, and its open/close events.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Popups;

/// <summary>
/// Only All exists in this stub; Syncfusion also names single edges and corners.
/// </summary>
public enum ResizeDirection { All }
/// <summary>
/// Only None exists in this stub; Syncfusion offers effects such as Fade and Zoom.
/// </summary>
public enum DialogEffect { None }

public class BeforeCloseEventArgs
{
    public bool Cancel { get; set; }
    /// <summary>True when the user closed it (close icon, Esc), false when the code did.</summary>
    public bool IsInteracted { get; set; }
}

public class OpenEventArgs
{
    public bool PreventFocus { get; set; }
}

/// <summary>Raised when a drag ends; the stand-in dialog is not draggable, so it is never raised.</summary>
public class DragStopEventArgs;

public class SfDialog : SfBase
{
    /// <summary>
    /// Defaults to false in this stub, so a dialog with no Visible set stays closed; Syncfusion's
    /// default is true, which shows it at once.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public bool IsModal { get; set; }
    [Parameter] public bool ShowCloseIcon { get; set; }
    [Parameter] public bool CloseOnEscape { get; set; } = true;
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? ID { get; set; }
    /// <summary>
    /// Ignored in this stub, so the dialog never moves with the pointer, unlike Syncfusion, where
    /// the header drags it.
    /// </summary>
    [Parameter] public bool AllowDragging { get; set; }
    [Parameter] public bool EnableResize { get; set; }
    [Parameter] public ResizeDirection[]? ResizeHandles { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal DialogEvents? Events { get; set; }
    private string? _x, _y;
    private bool _open, _opened;
    private ElementReference _element;

    internal void SetPosition(string? x, string? y)
    {
        if (_x == x && _y == y) return;
        (_x, _y) = (x, y);
        StateHasChanged();
    }

    protected override void OnParametersSet()
    {
        if (Visible && !_open) _opened = true;
        _open = Visible;
    }

    public async Task ShowAsync()
    {
        if (_open) return;
        _open = _opened = Visible = true;
        await VisibleChanged.InvokeAsync(true);
        StateHasChanged();
    }

    public Task HideAsync() => CloseAsync(false);

    public Task RefreshPositionAsync()
    {
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task CloseAsync(bool interacted)
    {
        if (!_open) return;
        var args = new BeforeCloseEventArgs { IsInteracted = interacted };
        if (Events is not null) await Events.OnClose.InvokeAsync(args);
        if (args.Cancel) return;
        _open = Visible = false;
        await VisibleChanged.InvokeAsync(false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_opened || !_open) return;
        _opened = false;
        var args = new OpenEventArgs();
        if (Events is not null) await Events.Opened.InvokeAsync(args);
        if (!args.PreventFocus) await _element.FocusAsync();
    }

    /// <summary>
    /// Any value other than "center" or a number goes to CSS unchanged, so "left", "right", "top"
    /// or "bottom", which Syncfusion accepts as edges, give an invalid left or top here that the
    /// browser drops.
    /// </summary>
    private static string? Coordinate(string? value) =>
        value is null or "center" ? null : double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out _) ? value + "px" : value;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!_open) return;
        var (left, top) = (Coordinate(_x), Coordinate(_y));
        var placed = left is not null || top is not null;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-dlg-container");
        b.AddAttribute(2, "style", "position:fixed;inset:0;z-index:1000;display:flex;align-items:center;justify-content:center;" + (IsModal ? "" : "pointer-events:none;"));
        if (IsModal)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "e-dlg-overlay");
            b.AddAttribute(5, "style", "position:absolute;inset:0");
            b.CloseElement();
        }
        b.OpenElement(6, "div");
        b.AddAttribute(7, "id", ID);
        b.AddAttribute(8, "class", Css("e-control e-dialog e-popup e-popup-open", IsModal ? "e-dlg-modal" : null, CssClass));
        b.AddAttribute(9, "role", "dialog");
        b.AddAttribute(10, "aria-modal", IsModal ? "true" : null);
        b.AddAttribute(11, "tabindex", "-1");
        // EnableResize gives only the browser's own CSS resize corner, and ResizeHandles is never
        // read.
        b.AddAttribute(12, "style", Css("position:relative;pointer-events:auto;",
            Width is null ? null : $"width:{Size(Width)};", Height is null or "auto" ? null : $"height:{Size(Height)};",
            EnableResize ? "resize:both;overflow:auto;" : null,
            placed ? $"position:absolute;left:{left ?? "50%"};top:{top ?? "50%"};transform:translate({(left is null ? "-50%" : "0")},{(top is null ? "-50%" : "0")});" : null));
        Splat(b, 13);
        b.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Escape" && CloseOnEscape ? CloseAsync(true) : Task.CompletedTask));
        b.AddElementReferenceCapture(15, e => _element = e);
        if (ShowCloseIcon)
        {
            b.OpenElement(16, "button");
            b.AddAttribute(17, "type", "button");
            b.AddAttribute(18, "class", "e-dlg-closeicon-btn e-btn e-flat e-icon-btn");
            b.AddAttribute(19, "title", Caption("Dialog_Close"));
            b.AddAttribute(20, "aria-label", Caption("Dialog_Close"));
            b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseAsync(true)));
            b.OpenElement(22, "span");
            b.AddAttribute(23, "class", "e-btn-icon e-icons e-close");
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenComponent<CascadingValue<SfDialog>>(24);
        b.AddComponentParameter(25, "Value", this);
        b.AddComponentParameter(26, "IsFixed", true);
        b.AddComponentParameter(27, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>Header, content and footer of the dialog, rendered in that order.</summary>
public class DialogTemplates : SfBase
{
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public RenderFragment? Content { get; set; }
    [Parameter] public RenderFragment? FooterTemplate { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        foreach (var (seq, css, fragment) in new[] { (0, "e-dlg-header-content", Header), (10, "e-dlg-content", Content), (20, "e-footer-content", FooterTemplate) })
        {
            if (fragment is null) continue;
            b.OpenElement(seq, "div");
            b.AddAttribute(seq + 1, "class", css);
            if (seq == 0) b.OpenElement(seq + 2, "div");
            if (seq == 0) b.AddAttribute(seq + 3, "class", "e-dlg-header");
            b.AddContent(seq + 4, fragment);
            if (seq == 0) b.CloseElement();
            b.CloseElement();
        }
    }
}

public class DialogButtons : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-footer-content");
        b.AddContent(2, ChildContent);
        b.CloseElement();
    }
}

public class DialogButton : SfBase
{
    [Parameter] public string? Content { get; set; }
    [Parameter] public bool IsPrimary { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", Css("e-control e-btn e-lib", IsPrimary ? "e-primary" : "e-flat", CssClass));
        b.AddAttribute(3, "disabled", Disabled);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnClick.InvokeAsync(e)));
        Splat(b, 5);
        b.AddContent(6, Content);
        b.CloseElement();
    }
}

/// <summary>The dialog's events; OnDragStop and OnResizeStop are never raised by the stand-in.</summary>
public class DialogEvents : SfBase
{
    [CascadingParameter] private SfDialog? Dialog { get; set; }
    [Parameter] public EventCallback<BeforeCloseEventArgs> OnClose { get; set; }
    [Parameter] public EventCallback<OpenEventArgs> Opened { get; set; }
    [Parameter] public EventCallback<DragStopEventArgs> OnDragStop { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnResizeStop { get; set; }

    protected override void OnInitialized()
    {
        if (Dialog is not null) Dialog.Events = this;
    }
}

/// <summary>The dialog's position: "center" or a pixel offset from the window's top-left.</summary>
public class DialogPositionData : SfBase
{
    [CascadingParameter] private SfDialog? Dialog { get; set; }
    [Parameter] public string? X { get; set; }
    [Parameter] public string? Y { get; set; }

    protected override void OnParametersSet() => Dialog?.SetPosition(X, Y);
}

/// <summary>The open/close animation; the stand-in never animates.</summary>
public class DialogAnimationSettings : SfBase
{
    [Parameter] public DialogEffect Effect { get; set; }
}
