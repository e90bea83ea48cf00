/*
 * Wraps an ApiError in an exception whose message is the error's message.
 */
using PrileNix.Contracts.Api;

namespace PrileNix.Contracts.Client;

public sealed class ApiException(ApiError error, Exception? innerException = null)
    : Exception(error.Message, innerException)
{
    public ApiError Error { get; } = error;
}
