namespace PrileNix.Contracts.Server;

public sealed class NotificationRequest
{
    /// <summary>
    /// Template and Recipient are required, so an initializer omitting either does not compile.
    /// </summary>
    public required string Template { get; init; }
    public required NotificationRecipient Recipient { get; init; }
    /// <summary>
    /// Parameters and Attachments default to empty collections, so a request that never sets them
    /// reads as empty rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<NotificationAttachment> Attachments { get; init; } = Array.Empty<NotificationAttachment>();
    public string? Language { get; init; }

    /// <summary>
    ///     Dispatch the notification at this time instead of at once. It is persisted and left
    ///     with the worker until then — for batch runs spaced out not to mass-email recipients
    ///     with the same limit and delivery address (several clients sharing one mailbox).
    /// </summary>
    public DateTimeOffset? SendAt { get; init; }

    /// <summary>
    ///     Put the notification only on the recipient's preferred channel, without falling
    ///     back to the others when delivery there fails. For documents the recipient has opted
    ///     into receiving on that channel (the instant bill goes only to those who chose telegram).
    /// </summary>
    public bool OnlyPreferredChannel { get; init; }

    /// <summary>
    ///     Opaque identifier linking this notification to the caller's own record (the part
    ///     check's <see cref="Guid" />), so the status can be asked back without keeping an
    ///     id mapping on the caller's side. Returned as-is by
    ///     <c>SayAboutFileUpdateClientHandler</c>.
    /// </summary>
    public string? Reference { get; init; }
}
