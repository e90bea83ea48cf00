/*
 * Declares the portal's HTTP calls: GET and POST that return a typed result, a POST with no
 * response body, and a download saved under a given file name. Each call takes an optional
 * cancellation token.
 */
namespace PrileNix.Contracts.Portal;

/// <summary>
/// Portalın HTTP çağrıları.
/// </summary>
public interface IPortalApi
{
    Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default);

    /// <summary>Yanıt gövdesi gerektirmeyen POST çağrıları için.</summary>
    Task PostAsync(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default);

    Task<T> PostAsync<T>(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default);

    Task DownloadAsync(string url, string fileName, CancellationToken cancellationToken = default);
}
