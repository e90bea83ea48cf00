using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// The <see cref="INotificationHistory"/> over <see cref="NotificationEntry"/>:
/// the state of the emails a feature has enqueued, read in one query. By the
/// notifications' ids, as <see cref="INotificationService.EnqueueAsync"/>
/// returns them.
/// </summary>
public sealed class NotificationHistory(CoreDbContext db)
    : INotificationHistory
{
    public async Task<IReadOnlyList<NotificationState>> GetAsync(
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        // An empty id list returns at once without a database round trip.
        if (ids.Count == 0)
        {
            return [];
        }

        // Ids with no stored entry are simply absent from the result, and no order is imposed on
        // the rows.
        return await db.Notifications
            .AsNoTracking()
            .Where(n => ids.Contains(n.Id))
            .Select(n => new NotificationState(
                n.Id, n.Status, n.LastError, n.SentAt))
            .ToListAsync(cancellationToken);
    }
}
