/*
 * Runs one send round of the notification sender against a migrated company database. A pending
 * entry whose attachment text is empty is stored as due now. A sender is then built with the log
 * channel as its only channel. The test expects one send to be reported and the stored row to end
 * up Sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Notifications;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Tests;

/// <summary>The send round over a migrated company database, through the log channel.</summary>
public sealed class NotificationSenderTests(MigratedDatabase fixture) : IClassFixture<MigratedDatabase>
{
    [Fact]
    public async Task A_queued_message_with_an_empty_attachment_text_is_sent_without_files()
    {
        await using var scope = fixture.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        // NextAttemptAt equal to the clock's now makes the entry due in this round. The empty
        // Attachments string is the case under test.
        var entry = new NotificationEntry
        {
            Template = "test", Language = "en", Subject = "Hello", Email = "anna@example.com", Attachments = "",
            Status = NotificationStatus.Pending, CreatedAt = fixture.Clock.Now, NextAttemptAt = fixture.Clock.Now,
        };
        db.Notifications.Add(entry);
        await db.SaveChangesAsync();

        // ActivatorUtilities resolves the sender's other constructor arguments from the scope and
        // takes the given channel list as the channel argument.
        var sender = ActivatorUtilities.CreateInstance<NotificationSender>(scope.ServiceProvider,
            (IEnumerable<INotificationChannel>)[new LogNotificationChannel(NullLogger<LogNotificationChannel>.Instance)]);
        Assert.Equal(1, (await sender.SendDueAsync(1, CancellationToken.None)).Sent);
        // AsNoTracking makes the query return the stored row's values, instead of the entry
        // instance already tracked by this context.
        Assert.Equal(NotificationStatus.Sent, (await db.Notifications.AsNoTracking().SingleAsync(n => n.Id == entry.Id)).Status);
    }
}
