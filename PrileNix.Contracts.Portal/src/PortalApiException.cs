/*
 * Wraps an API error in an exception whose message is the error's message.
 */
using PrileNix.Contracts.Api;

namespace PrileNix.Contracts.Portal;

public sealed class PortalApiException(ApiError error) : Exception(error.Message)
{
    public ApiError Error { get; } = error;
}
