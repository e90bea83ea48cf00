using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// The <c>email</c> notification channel over the mail account marked for notifications; it
/// shares the name of NotifyEmail's channel (v1) and, with the higher priority, is tried first.
/// The sent copy lands in the account's Sent folder.
/// </summary>
public sealed class MailNotificationChannel(MailDbContext db, MailSendService send) : INotificationChannel
{
    public string Name => "email";

    public int Priority => 1;

    public string? AddressOf(NotificationRecipient recipient) =>
        recipient.Email is { } email && MailAddress.TryCreate(email.Trim(), out var address) ? address.Address : null;

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken) =>
        await AccountAsync(cancellationToken) is not null;

    public async Task SendAsync(NotificationMessage message, CancellationToken cancellationToken)
    {
        var account = await AccountAsync(cancellationToken)
                      ?? throw new InvalidOperationException("No active mail account with SMTP is marked for notifications.");
        await send.SendNotificationAsync(account, message, cancellationToken);
    }

    private Task<MailAccount?> AccountAsync(CancellationToken cancellationToken) =>
        db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.ForNotifications && a.IsActive && a.SmtpHost != null, cancellationToken);
}
