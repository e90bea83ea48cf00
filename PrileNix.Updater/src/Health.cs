using System.Text.Json;

namespace PrileNix.Updater;

/// <summary>
/// What the application itself states at /health — the degradation signal, and only that: the fact comes from the application, never from the container.
/// </summary>
public static class Health
{
    public sealed record State(string? Status, string? Version, int Plugins, List<string>? Failed);

    public static async Task<State?> ReadAsync(string url, CancellationToken cancellationToken)
    {
        using var handler = new HttpClientHandler
        {
            // The self-signed certificate is accepted on loopback, and only there.
            ServerCertificateCustomValidationCallback = (request, _, _, errors) => errors == System.Net.Security.SslPolicyErrors.None
                || (request.RequestUri?.IsLoopback ?? false)
        };
        // A timeout surfaces as TaskCanceledException and yields null.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        try
        {
            using var response = await http.GetAsync(url.TrimEnd('/') + "/health", cancellationToken);
            // A maintenance response counts as no state, like a failed or unreachable one.
            if (!response.IsSuccessStatusCode || response.Headers.Contains("X-PrileNix-Maintenance"))
                return null;
            return Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public static State? Parse(string json)
    {
        // Web defaults match camelCase names case-insensitively. Malformed JSON or a literal null
        // yields null.
        try { return JsonSerializer.Deserialize<State>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (JsonException) { return null; }
    }
}
