/*
 * Queues one pending notification in the migrated company database, then runs every registered
 * test-copy cleaner in that same scope. A fresh scope then reads the row back and checks that it
 * was rejected with the core cleaner's reason. Saving before cleaning matters, because the
 * cleaners work on what is stored, not on tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Tests;

/// <summary>The core part of <c>--migrate --clean-copies</c> over a migrated company database.</summary>
public sealed class TestCopyCleanerTests(MigratedDatabase fixture) : IClassFixture<MigratedDatabase>
{
    [Fact]
    public async Task A_test_copy_rejects_the_notifications_waiting_to_be_sent()
    {
        // Stored as NotificationService queues it.
        var queued = new NotificationEntry { Template = "core.license_expiring", Language = "en", Subject = "Licence", Email = "anna@example.test",
            Status = NotificationStatus.Pending, CreatedAt = fixture.Clock.Now, NextAttemptAt = fixture.Clock.Now };
        // Adding the row and running the cleaners share one scope. SaveChangesAsync commits the
        // row before any cleaner runs.
        await using (var scope = fixture.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
            db.Notifications.Add(queued);
            await db.SaveChangesAsync();
            // Every registered cleaner runs, not only the core one. The assertion then pins the
            // result to the core cleaner's Reason.
            foreach (var cleaner in scope.ServiceProvider.GetServices<ITestCopyCleaner>()) await cleaner.CleanAsync(CancellationToken.None);
        }

        // A new scope with AsNoTracking makes the read come from the database and not from an
        // entity cached by the first context.
        await using var read = fixture.Services.CreateAsyncScope();
        var entry = await read.ServiceProvider.GetRequiredService<CoreDbContext>().Notifications.AsNoTracking().SingleAsync(n => n.Id == queued.Id);
        Assert.Equal((NotificationStatus.Rejected, CoreTestCopyCleaner.Reason), (entry.Status, entry.LastError));
    }
}
