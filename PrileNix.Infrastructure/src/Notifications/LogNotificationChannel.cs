/*
 * Implements a notification channel that only writes each message to the log: nothing is delivered
 * and sending completes at once.
 */
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// Writes the message to the application log: the channel with no outside dependency.
/// </summary>
public sealed class LogNotificationChannel : INotificationChannel
{
    private readonly ILogger<LogNotificationChannel> logger;

    public LogNotificationChannel(ILogger<LogNotificationChannel> logger)
    {
        this.logger = logger;
    }

    public string Name => "log";

    /// <summary>
    /// Picks the first contact present, in the order email, phone, user id, customer id; a
    /// recipient with only a phone yields the phone, and one with none yields null.
    /// </summary>
    public string? AddressOf(NotificationRecipient recipient) =>
        recipient.Email ?? recipient.Phone ?? recipient.UserId?.ToString() ?? recipient.CustomerId?.ToString();

    public Task SendAsync(NotificationMessage message, CancellationToken cancellationToken)
    {
        logger.LogInformation(
            "Notification to {Address}: {Subject}\n{Body}\n({Attachments} attachment(s))",
            message.Address, message.Subject, message.Body, message.Attachments.Count);
        return Task.CompletedTask;
    }
}
