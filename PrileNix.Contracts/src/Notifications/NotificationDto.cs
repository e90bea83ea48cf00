namespace PrileNix.Contracts.Notifications;

/// <summary>A notification as listed — the Dashboard queue + detail drawer.</summary>
public sealed record NotificationDto(
    Guid Id, string Template, string Language, string RecipientName,
    string? Email, string? Phone, string Subject, string Body,
    string? Reference, NotificationStatus Status, string Channel,
    string? Address, int Attempts, string? LastError,
    DateTimeOffset CreatedAt, DateTimeOffset? SendAt, DateTimeOffset? SentAt)
{
    /// <summary>One-line body excerpt for the queue grid.</summary>
    public string? ShortBody { get; init; }
}

/// <summary>
/// One page of the notification queue. Total is carried apart from Items, and nothing here ties it
/// to Items.Count.
/// </summary>
public sealed record NotificationPageDto(int Total, IReadOnlyList<NotificationDto> Items);
