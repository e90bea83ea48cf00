/*
 * Sends JSON API calls and turns HTTP failures into ApiException. Every public verb goes through
 * SendAsync, which tracks the number of calls in flight. SendCountedAsync makes one attempt,
 * retries once with a forced token refresh after a 401, and maps any remaining failure to an
 * ApiError. SendOnceAsync builds a new request for each attempt. ReadAsync deserializes the body
 * and then disposes the response.
 */
namespace PrileNix.Client.Services;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Contracts.Api;
using Contracts.Client;
using Microsoft.Extensions.Localization;

/// <summary>
/// Client HTTP helper over the injected HttpClient. Bearer attached; 401 -> refresh once,
/// retry, else SignOut; ProblemDetails parsed -> ApiException; Accept-Language from CultureService.
/// </summary>
public sealed class ApiClient(
    HttpClient http, AuthService auth, ICultureService culture, IStringLocalizer localizer,
    IEnumerable<IApiRequestHeaders> pluginHeaders) : IApiClient, IRequestActivity
{
    /// <summary>
    /// MaintenanceStarted fires only on a 503 carrying the maintenance header. ConnectionLost fires
    /// when the request itself throws HttpRequestException. Both are raised just before the
    /// matching ApiException is thrown.
    /// </summary>
    public event Action? MaintenanceStarted;
    public event Action? ConnectionLost;

    // Discrete requests in flight.
    private int _pending;
    /// <summary>
    /// A call counts once here, even when it is retried after a 401, because the counter wraps the
    /// whole of SendCountedAsync.
    /// </summary>
    public int Pending => _pending;
    public event Action? Changed;

    public async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Get, url, null, cancellationToken), cancellationToken);

    public async Task<TResponse?> PostAsync<TResponse>(string url, object? body = null, CancellationToken cancellationToken = default)
        => await ReadAsync<TResponse>(await SendAsync(HttpMethod.Post, url, body, cancellationToken), cancellationToken);

    public async Task PostAsync(string url, object? body = null, CancellationToken cancellationToken = default)
        => (await SendAsync(HttpMethod.Post, url, body, cancellationToken)).Dispose();

    public async Task PutAsync(string url, object body, CancellationToken cancellationToken = default)
        => (await SendAsync(HttpMethod.Put, url, body, cancellationToken)).Dispose();

    public async Task DeleteAsync(string url, CancellationToken cancellationToken = default)
        => (await SendAsync(HttpMethod.Delete, url, null, cancellationToken)).Dispose();

    /// <summary>
    /// Returns the raw body bytes; unlike ReadAsync, there is no empty-body shortcut here.
    /// </summary>
    public async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using (response)
        {
            // An empty body yields default (null, or 0 for numbers) instead of a JSON parse error.
            // If Content-Length is unknown, the body is still parsed.
            if (response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0)
                return default;
            return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, cancellationToken);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string url, object? body, CancellationToken cancellationToken)
    {
        // Changed is raised on both increment and decrement, so subscribers see each transition.
        // The finally block runs even when an ApiException escapes.
        Interlocked.Increment(ref _pending); Changed?.Invoke();
        try { return await SendCountedAsync(method, url, body, cancellationToken); }
        finally { Interlocked.Decrement(ref _pending); Changed?.Invoke(); }
    }

    private async Task<HttpResponseMessage> SendCountedAsync(
        HttpMethod method, string url, object? body, CancellationToken cancellationToken)
    {
        try
        {
            var response = await SendOnceAsync(method, url, body, forceRefresh: false, cancellationToken);
            // Only one retry is made. If the retry also returns 401, the code below signs the user
            // out.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                response = await SendOnceAsync(method, url, body, forceRefresh: true, cancellationToken);
            }
            // A successful response is returned undisposed, so the caller must dispose it.
            if (response.IsSuccessStatusCode) return response;

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable &&
                    response.Headers.Contains("X-PrileNix-Maintenance"))
                {
                    MaintenanceStarted?.Invoke();
                    throw new ApiException(new ApiError("maintenance", localizer["Maintenance.InProgress"], (int)response.StatusCode));
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await auth.SignOutAsync();
                    throw new ApiException(new ApiError("session_expired", localizer["Error.session_expired"], 401));
                }

                var problem = await ReadErrorAsync(response);
                // A 403 keeps the server's code and field errors but replaces the message with
                // localized text.
                throw new ApiException(response.StatusCode == HttpStatusCode.Forbidden
                    ? problem with { Message = localizer["Error.forbidden"] }
                    : problem);
            }
        }
        catch (HttpRequestException)
        {
            // Status 0 marks a call where no HTTP response arrived. This catch also covers the
            // retry attempt.
            ConnectionLost?.Invoke();
            throw new ApiException(new ApiError("network", localizer["Error.network"], 0));
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        HttpMethod method, string url, object? body, bool forceRefresh, CancellationToken cancellationToken)
    {
        // A new message is built for each attempt because HttpClient will not send the same
        // HttpRequestMessage twice.
        using var request = new HttpRequestMessage(method, url);
        // POST and PUT always carry a JSON body; a null body is sent as an empty object.
        if (method != HttpMethod.Get && method != HttpMethod.Delete)
            request.Content = JsonContent.Create(body ?? new { }, options: ApiJson.Options);

        request.Headers.AcceptLanguage.ParseAdd(culture.Current.TwoLetterISOLanguageName);

        // forceRefresh is true only on the retry after a 401. A null token sends the request
        // without an Authorization header.
        var token = await auth.GetAccessTokenAsync(forceRefresh);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // TryAddWithoutValidation skips any header it cannot add, without throwing.
        foreach (var (name, value) in pluginHeaders.SelectMany(h => h.Get()))
            request.Headers.TryAddWithoutValidation(name, value);

        return await http.SendAsync(request, cancellationToken);
    }

    public static async Task<ApiError> ReadErrorAsync(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        try
        {
            // The message falls back from Title to Detail, then to the reason phrase, then to the
            // numeric status.
            var problem = await response.Content.ReadFromJsonAsync<ProblemPayload>(ApiJson.Options);
            if (problem is not null)
                return new ApiError(problem.Code ?? "unexpected",
                    problem.Title ?? problem.Detail ?? response.ReasonPhrase ?? status.ToString(),
                    status, problem.Errors);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException) { /* not ProblemDetails */ }
        // Reached for a null payload or an unparseable body. For example, a 404 with an empty body
        // gives code "unexpected" and the message "Not Found".
        return new ApiError("unexpected", response.ReasonPhrase ?? status.ToString(), status);
    }

    // Matches the ASP.NET Core ProblemDetails wire shape produced server-side.
    private sealed record ProblemPayload(
        string? Title, string? Detail, string? Code, Dictionary<string, string[]>? Errors);
}
