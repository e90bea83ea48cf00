// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Notifications): toasts shown in a corner of the
// window for Timeout milliseconds.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Notifications;

public class ToastModel
{
    public string? Content { get; set; }
    public string? CssClass { get; set; }
}

/// <summary>The corner: X "Left", "Center" or "Right"; Y "Top" or "Bottom".</summary>
public class ToastPosition : SfBase
{
    [CascadingParameter] private SfToast? Toast { get; set; }
    [Parameter] public string? X { get; set; }
    [Parameter] public string? Y { get; set; }

    protected override void OnParametersSet() => Toast?.Place(X, Y);
}

public class SfToast : SfBase
{
    [Parameter] public int Timeout { get; set; } = 5000;
    [Parameter] public bool ShowCloseButton { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private readonly List<ToastModel> _shown = [];
    private string _x = "Left", _y = "Top";

    internal void Place(string? x, string? y)
    {
        if ((_x, _y) == (x ?? "Left", y ?? "Top")) return;
        (_x, _y) = (x ?? "Left", y ?? "Top");
        StateHasChanged();
    }

    /// <summary>
    /// A null model gives an empty toast here, as SfToast has no Content or Title of its own in
    /// this stub; Syncfusion then shows the component's own settings.
    /// </summary>
    public Task ShowAsync(ToastModel? toastModel = null)
    {
        var toast = toastModel ?? new ToastModel();
        _shown.Add(toast);
        StateHasChanged();
        if (Timeout > 0) _ = HideLaterAsync(toast);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The toast goes after Timeout whatever the pointer does; Syncfusion keeps it while hovered
    /// and for ExtendedTimeout after.
    /// </summary>
    private async Task HideLaterAsync(ToastModel toast)
    {
        await Task.Delay(Timeout);
        await InvokeAsync(() => { if (_shown.Remove(toast)) StateHasChanged(); });
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var horizontal = _x.ToLowerInvariant() switch
        {
            "right" => "right:1rem;",
            "center" => "left:50%;transform:translateX(-50%);",
            _ => "left:1rem;",
        };
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", Css("e-toast-container", $"e-toast-{_y.ToLowerInvariant()}-{_x.ToLowerInvariant()}", CssClass));
        b.AddAttribute(2, "style", $"position:fixed;z-index:1200;{(_y.Equals("Bottom", StringComparison.OrdinalIgnoreCase) ? "bottom" : "top")}:1rem;{horizontal}");
        Splat(b, 3);
        b.OpenComponent<CascadingValue<SfToast>>(4);
        b.AddComponentParameter(5, "Value", this);
        b.AddComponentParameter(6, "IsFixed", true);
        b.AddComponentParameter(7, "ChildContent", ChildContent);
        b.CloseComponent();
        foreach (var toast in _shown)
        {
            b.OpenElement(8, "div");
            b.SetKey(toast);
            b.AddAttribute(9, "class", Css("e-toast", toast.CssClass));
            b.AddAttribute(10, "role", "alert");
            b.OpenElement(11, "div");
            b.AddAttribute(12, "class", "e-toast-content");
            b.AddContent(13, toast.Content);
            b.CloseElement();
            if (ShowCloseButton)
            {
                b.OpenElement(14, "button");
                b.AddAttribute(15, "type", "button");
                b.AddAttribute(16, "class", "e-toast-close-icon e-btn e-flat e-icon-btn");
                b.AddAttribute(17, "title", Caption("Toast_Close"));
                b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _shown.Remove(toast)));
                b.AddContent(19, "×");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}
