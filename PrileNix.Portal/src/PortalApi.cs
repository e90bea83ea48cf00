/*
 * Sends every portal call through one private SendAsync, which adds Accept-Language from the
 * culture, a Bearer token from the session while it is signed in, and any caller headers. The
 * public methods then read the body as JSON or hand its bytes to the browser as a file. A failed
 * send becomes a network error and a non-success status becomes the error read from the response,
 * and a 401 also clears the stored session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Portal;

namespace PrileNix.Portal;

/// <summary>
/// The portal's calls to the host: the session's token as Bearer (the server's "Customer" scheme),
/// the portal's language as Accept-Language, and every failure as a <see cref="PortalApiException"/>.
/// </summary>
public sealed class PortalApi(HttpClient http, IPortalSession session, IPortalCulture culture, IJSRuntime js,
    IStringLocalizer localizer) : IPortalApi
{
    public async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, null, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, cancellationToken))!;
    }

    /// <summary>
    /// The response is disposed at once because only success matters here, and a failure has
    /// already thrown inside SendAsync.
    /// </summary>
    public async Task PostAsync(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Post, url, body, headers, cancellationToken)).Dispose();

    public async Task<T> PostAsync<T>(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, url, body, headers, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, cancellationToken))!;
    }

    /// <summary>
    /// Reads the whole body into memory and passes it to js.DownloadAsync with the response's media
    /// type, or application/octet-stream when the server names none.
    /// </summary>
    public async Task DownloadAsync(string url, string fileName, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, null, cancellationToken);
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        await js.DownloadAsync(fileName, content,
            response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body,
        IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        // Only the request is disposed on return; the response goes back to the caller, and the
        // public methods dispose it through using.
        using var request = new HttpRequestMessage(method, url);
        // As in the staff client, a POST without a body sends an empty JSON object.
        if (method != HttpMethod.Get)
            request.Content = JsonContent.Create(body ?? new { }, options: ApiJson.Options);
        request.Headers.AcceptLanguage.ParseAdd(culture.Language);
        // IsSignedIn is checked as well as Current, so with PortalSessionStore an expired session
        // sends no token.
        if (session.IsSignedIn && session.Current is { } current)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.Token);
        // Caller headers are added without validation after the defaults; a null dictionary adds
        // none.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            throw new PortalApiException(new ApiError("network", localizer["Error.network"], 0));
        }

        if (response.IsSuccessStatusCode)
            return response;

        // The failed response is disposed here after its error body is read, because the caller
        // never receives it.
        using (response)
        {
            // The check below tests Current rather than IsSignedIn, so a 401 also clears a session
            // that is stored but already expired.
            var error = await PortalErrors.ReadAsync(response);
            // A session the server no longer accepts is dropped, so the pages prompt for sign-in again.
            if (response.StatusCode == HttpStatusCode.Unauthorized && session.Current is not null)
                await session.SetAsync(null);
            throw new PortalApiException(error);
        }
    }
}
