using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

/// <summary>
/// The top progress bar for API requests. Only appears after a delay: anything finishing faster stays invisible, since the spinner of the ribbon or
/// page covers that. Once it has shown it stays until the last request is done — the page usually reloads then.
/// </summary>
public class RequestBar : ComponentBase, IDisposable
{
    /// <summary>
    /// Requests that finish within this time never show the bar.
    /// </summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(300);

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private IRequestActivity Activity { get; set; } = null!;

    bool _visible;
    /// <summary>
    /// Non-null while a delay is running; it is also the flag that a delay has started.
    /// </summary>
    CancellationTokenSource? _wait;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_visible)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-request-bar");
            builder.AddAttribute(2, "role", "progressbar");
            builder.AddAttribute(3, "aria-label", (string)L["Request.Loading"]);
            builder.CloseElement();
        }
    }

    protected override void OnInitialized() => Activity.Changed += OnChanged;

    void OnChanged() => InvokeAsync(async () =>
    {
        if (Activity.Pending == 0)
        {
            // Cancelling makes the pending delay exit through its catch, so a finished burst never
            // shows the bar.
            _wait?.Cancel();
            _wait = null;
            if (_visible)
            {
                _visible = false;
                StateHasChanged();
            }

            return;
        }

        // Already showing or already waiting: later changes rely on the existing delay.
        if (_visible || _wait != null)
        {
            return;
        }

        var cts = _wait = new CancellationTokenSource();
        try
        {
            await Task.Delay(Delay, cts.Token);
        }
        catch (TaskCanceledException)
        {
            // Everything finished within the delay
            return;
        }

        // The delay ran out uncancelled. The bar shows only if requests are still pending.
        _wait = null;
        if (Activity.Pending > 0)
        {
            _visible = true;
            StateHasChanged();
        }
    });

    public void Dispose()
    {
        Activity.Changed -= OnChanged;
        // Cancels a running delay, so it ends in its catch instead of rendering a disposed
        // component.
        _wait?.Cancel();
    }
}
