/*
 * Turns a failed HTTP response into an ApiError. The body is read as a problem document when it
 * parses, and the status code and reason phrase are used when it does not.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using PrileNix.Contracts.Api;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// Reads the API's problem bodies into an <see cref="ApiError"/>, so the portal
/// shows them the same way.
/// </summary>
public static class PortalErrors
{
    private sealed record Problem(
        string? Title,
        string? Detail,
        string? Code,
        Dictionary<string, string[]>? Errors);

    public static async Task<ApiError> ReadAsync(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;

        try
        {
            var problem = await response.Content.ReadFromJsonAsync<Problem>(ApiJson.Options);
            if (problem is not null)
            {
                // For the message, Title is used first, then Detail, then the reason phrase, then
                // the numeric status.
                return new ApiError(
                    problem.Code ?? "unexpected",
                    problem.Title ?? problem.Detail ?? response.ReasonPhrase ?? status.ToString(CultureInfo.InvariantCulture),
                    status,
                    problem.Errors);
            }
        }
        catch (JsonException)
        {
        }
        catch (NotSupportedException)
        {
        }

        // This path is reached when the body is JSON null, not JSON, or has an unsupported content
        // type. Only status 429 gets a code other than unexpected.
        return new ApiError(
            status == 429 ? "too_many_requests" : "unexpected",
            response.ReasonPhrase ?? status.ToString(CultureInfo.InvariantCulture),
            status,
            null);
    }
}
