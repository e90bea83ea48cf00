/*
 * Covers the page with a connection-lost notice when the API client reports a lost connection. It
 * then polls the health endpoint every three seconds until it answers with a success status, and
 * at that point the notice disappears. Dispose unsubscribes and cancels a running poll.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PrileNix.Client.Services;

namespace PrileNix.Client.Layout;

public class ConnectionOverlay : ComponentBase, IDisposable
{
    private bool _lost;
    private CancellationTokenSource? _stop;

    [Inject]
    private ApiClient Api { get; set; } = default!;

    [Inject]
    private HttpClient Http { get; set; } = default!;

    [Inject]
    private IStringLocalizer L { get; set; } = default!;

    protected override void OnInitialized()
        => Api.ConnectionLost += OnLost;

    private void OnLost()
    {
        // Repeated reports while the notice is up are ignored, so only one poll loop runs at a
        // time.
        if (_lost)
            return;
        _lost = true;
        _stop = new CancellationTokenSource();
        InvokeAsync(StateHasChanged);
        // Fire-and-forget: the loop runs on its own and ends on success or cancellation.
        _ = WaitAsync(_stop.Token);
    }

    // A timer rather than the request result: a failing API says nothing about whether
    // the connection has come back, only the /health probe does.
    private async Task WaitAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // ContinueWith swallows the cancellation of the delay; the cancelled token then makes
            // GetAsync throw OperationCanceledException, which ends the loop below.
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            try
            {
                // A network failure or a non-success status both fall through to another
                // three-second wait and retry.
                using var response = await Http.GetAsync("health", cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    // Clearing _lost lets a later ConnectionLost event start a new poll.
                    _lost = false;
                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        Api.ConnectionLost -= OnLost;
        _stop?.Cancel();
        _stop?.Dispose();
    }

protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
{
if (_lost
) {__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "app-connection");
__builder.AddAttribute(2, "role", "alertdialog");
__builder.AddAttribute(3, "aria-live", "assertive");
__builder.AddAttribute(4, "aria-label", L["Connection.Lost"]);
__builder.OpenComponent<SplashImage>(5);
__builder.AddAttribute(6, "Small", true);
__builder.CloseComponent();
__builder.AddMarkupContent(7, "\n        ");
__builder.OpenElement(8, "strong");
__builder.AddContent(9, L["Connection.Lost"]);
__builder.CloseElement();
__builder.AddMarkupContent(10, "\n        ");
__builder.OpenElement(11, "span");
__builder.AddAttribute(12, "class", "app-message");
__builder.AddContent(13, L["Connection.Retrying"]);
__builder.CloseElement();
__builder.CloseElement();
}
}
}
