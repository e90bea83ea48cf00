using PrileNix.Contracts.Notifications;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// One message in the notification queue: rendered when it is enqueued, sent by the send round
/// through the first channel that can reach the recipient.
/// </summary>
public sealed class NotificationEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string Template { get; set; }
    public required string Language { get; set; }

    public string? RecipientName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public Guid? UserId { get; set; }
    public Guid? CustomerId { get; set; }
    public string? PreferredChannel { get; set; }
    public bool OnlyPreferredChannel { get; set; }

    public required string Subject { get; set; }
    /// <summary>Null when the template has no body text (NotificationService clips blank text to null).</summary>
    public string? Body { get; set; }
    public string? ShortBody { get; set; }
    /// <summary>The attachments as a JSON list of <c>NotificationAttachment</c>.</summary>
    public string Attachments { get; set; } = "[]";
    public string? Reference { get; set; }

    public NotificationStatus Status { get; set; }
    /// <summary>The channel and the address last tried.</summary>
    public string? Channel { get; set; }
    public string? Address { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>When the sender asked it to go; null for at once.</summary>
    public DateTimeOffset? SendAt { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}

/// <summary>
/// A template edited for one language. Without a row the language's defaults apply.
/// </summary>
public sealed class NotificationTemplateEntry
{
    public required string Key { get; set; }
    public required string Language { get; set; }
    public required string Subject { get; set; }
    public required string Body { get; set; }
    public string? ShortBody { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
