using PrileNix.Contracts.Notifications;

namespace PrileNix.Contracts.Server;

/// <summary>
///     One delivery channel. Channels are tried in order, based on the recipient's
///     <see cref="NotificationRecipient.PreferredChannel" />.
/// </summary>
public interface INotificationChannel
{
    /// <summary>
    /// Only Name, AddressOf and SendAsync must be implemented. The rest default to priority 0,
    /// always available and Possible for every delivery, and those defaults are reachable only
    /// through an INotificationChannel reference.
    /// </summary>
    string Name { get; }

    /// <summary>The recipient's address on this channel, or null if they have none.</summary>
    string? AddressOf(NotificationRecipient recipient);

    /// <summary>
    ///     Lower numbers are tried first for a recipient without a preference. Channels start
    ///     with the fast ones ordinarily and the ones that promise to deliver later at the end.
    /// </summary>
    int Priority => 0;

    /// <summary>
    ///     Whether the channel can be tried right now. A channel need not reply when down —
    ///     that must not be allowed to stall the queue while it waits for a timeout.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>
    ///     Whether this channel should take this notification. The worker offers one pending
    ///     notification to the channels in turn and hands it to the first that says yes — no other
    ///     channel sees it. A notification the preferred channel is not ready for is put back to
    ///     wait for it without counting as a failed attempt.
    /// </summary>
    Task<NotificationChoice> ChooseAsync(NotificationDelivery delivery, CancellationToken cancellationToken) =>
        Task.FromResult(NotificationChoice.Possible);

    /// <summary>
    /// Receives the message after the worker has set its Id for this attempt.
    /// </summary>
    Task SendAsync(NotificationMessage message, CancellationToken cancellationToken);
}
