using System.Net;
using System.Text;
using PrileNix.Contracts.Branding;
using PrileNix.Infrastructure.Branding;

namespace PrileNix.Updater;

/// <summary>
/// The face the site wears while its own host is stopped for the switch. A small listener on the
/// same address answers every request with a 503. Browsers get the page the new version carried
/// (see <see cref="SplashAnimations"/>). Requests under /api and /health get a JSON problem.
/// </summary>
public sealed class MaintenancePage : IDisposable
{
    /// <summary>The header that every 503 of this listener carries: the stop is a planned maintenance.</summary>
    public const string Header = "X-PrileNix-Maintenance";

    private readonly string _page;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public MaintenancePage(string url, string version, string? splash = null, string? brand = null)
    {
        var prefix = url.TrimEnd('/') + "/";
        _listener.Prefixes.Add(prefix);
        _page = SplashAnimations.MaintenancePage(splash, version, BrandInfo.Find(brand));

        _listener.Start();
        // Start runs in the constructor, so a failed bind throws to the caller. The serve loop
        // then runs unawaited until Dispose.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break; // The listener was closed or disposed.
            }

            try
            {
                // The match is by path prefix and ignores case, so "/API/x" and "/healthz" also
                // get the JSON problem instead of the page.
                var fromSystem = context.Request.Url?.AbsolutePath.StartsWith("/api", StringComparison.OrdinalIgnoreCase) == true
                    || context.Request.Url?.AbsolutePath.StartsWith("/health", StringComparison.OrdinalIgnoreCase) == true;
                var body = Encoding.UTF8.GetBytes(fromSystem
                    ? /*lang=json*/ """{"title":"Maintenance","status":503,"code":"maintenance"}"""
                    : _page);
                context.Response.StatusCode = 503;
                context.Response.Headers[Header] = "1";
                context.Response.Headers["Retry-After"] = "10";
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.ContentType = fromSystem ? "application/problem+json" : "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
            }
            catch (HttpListenerException)
            {
                // The client interrupted the connection or the listener is closing.
            }
            finally
            {
                // Closing in finally releases every connection, even when the write failed.
                // Otherwise the client would wait for a response that never ends.
                context.Response.Close();
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the loop after a request that is being answered. Close then ends
        // a loop that is waiting for the next request.
        _stop.Cancel();
        _listener.Close(); // Ends the serve loop too (GetContextAsync throws).
        _stop.Dispose();
    }
}
