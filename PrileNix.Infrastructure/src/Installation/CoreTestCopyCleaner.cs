/*
 * Cleans a restored test copy: it deletes all plugin secrets, refresh tokens and personal tokens,
 * then marks pending, failed or sending notifications as rejected and queued or running job runs
 * as cancelled. Each step is one bulk statement run straight in the database, without loading
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Cleaning the restored test copy of the tenant database (the database.core part).
/// </summary>
public sealed class CoreTestCopyCleaner : ITestCopyCleaner
{
    /// <summary>
    /// Written into LastError of notifications and Summary of job runs, so the changed rows show
    /// why they stopped.
    /// </summary>
    public const string Reason = "Test copy of the database: not sent.";

    private readonly CoreDbContext _db;
    private readonly TimeProvider _clock;

    public CoreTestCopyCleaner(CoreDbContext db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task CleanAsync(CancellationToken cancellationToken)
    {
        // Read once, so every cancelled run gets the same FinishedAt.
        var now = _clock.GetUtcNow();

        // Removes every row at once, whatever its owner or state.
        await _db.PluginSecrets.ExecuteDeleteAsync(cancellationToken);

        await _db.RefreshTokens.ExecuteDeleteAsync(cancellationToken);

        await _db.PersonalTokens.ExecuteDeleteAsync(cancellationToken);

        // Pending sending is rejected, so that the restored test copy does not send anything
        await _db.Notifications
            .Where(n => n.Status == NotificationStatus.Pending
                || n.Status == NotificationStatus.Failed
                || n.Status == NotificationStatus.Sending)
            .ExecuteUpdateAsync(s => s
                .SetProperty(n => n.Status, NotificationStatus.Rejected)
                .SetProperty(n => n.LastError, Reason),
                cancellationToken);

        // Runs that already finished keep their status and timestamps.
        await _db.JobRuns
            .Where(r => r.Status == JobRunStatus.Queued || r.Status == JobRunStatus.Running)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, JobRunStatus.Cancelled)
                .SetProperty(r => r.FinishedAt, (DateTimeOffset?)now)
                .SetProperty(r => r.Summary, Reason),
                cancellationToken);
    }
}
