using PrileNix.Contracts.Notifications;

namespace PrileNix.Contracts.Server;

/// <summary>
///     Where a notification of a given <see cref="NotificationRequest.Reference" /> stands: its lifecycle
///     <see cref="Status" />, the delivery error if send failed, and when it was sent.
/// </summary>
public sealed record NotificationState(
    Guid Id,
    NotificationStatus Status,
    string? Error,
    DateTimeOffset? SentAt);
