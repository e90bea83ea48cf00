using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Notifications;
using PrileNix.Client.Services;

namespace PrileNix.Client.Layout;

/// <summary>
/// Shows <see cref="Notifier"/> messages in the top right for 5 seconds, then
/// lets go of them, the way a desktop notification does.
/// </summary>
public class ToastHost : ComponentBase, IDisposable
{
    private SfToast? _toast;

    [Inject] private Notifier Notifier { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SfToast>(0);
        // The timeout is in milliseconds: 5000 is the 5 seconds.
        __builder.AddComponentParameter(1, "Timeout", 5000);
        __builder.AddComponentParameter(2, "ShowCloseButton", true);
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<ToastPosition>(4);
            __builder2.AddComponentParameter(5, "X", "Right");
            __builder2.AddComponentParameter(6, "Y", "Top");
            __builder2.CloseComponent();
        }));
        // The reference exists only after the first render; until then Show drops messages.
        __builder.AddComponentReferenceCapture(7, __value => _toast = (SfToast)__value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Paired with the unsubscribe in Dispose so a disposed host stops receiving messages.
    /// </summary>
    protected override void OnInitialized() => Notifier.Raised += Show;

    private void Show(string message, bool isError)
    {
        // May fire from a non-component thread (e.g. SignalR) —
        // Syncfusion component calls must come back onto the Blazor thread.
        _ = InvokeAsync(async () =>
        {
            if (_toast is null) return;
            // Error and success differ only by CSS class.
            await _toast.ShowAsync(new ToastModel
            {
                Content = message,
                CssClass = isError ? "e-toast-danger" : "e-toast-success",
            });
        });
    }

    public void Dispose() => Notifier.Raised -= Show;
}
