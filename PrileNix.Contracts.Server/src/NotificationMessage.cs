namespace PrileNix.Contracts.Server;

/// <summary>
/// Id, Template and ShortBody sit outside the positional parameters, so a message built without
/// them carries Guid.Empty and nulls; with-expressions copy them along.
/// </summary>
public sealed record NotificationMessage(
    string? Address,
    string? RecipientName,
    string Subject,
    string Body,
    IReadOnlyList<NotificationFile> Attachments)
{
    /// <summary>
    ///     Set by the worker for each send attempt; the channel uses it as the source entity of
    ///     its API call, so the provider's own delivery status can later be linked back to the
    ///     notification.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>The template the notification was rendered from, for picking a per-template channel.</summary>
    public string? Template { get; init; }

    /// <summary>
    ///     The message body without the footer the channel appends — length limits are measured
    ///     on the text the recipient reads, and the footer is the channel's own presentation.
    /// </summary>
    public string? ShortBody { get; init; }
}
