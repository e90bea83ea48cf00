using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Регламентное задание: предупреждает ответственного, что резерв заканчивается.
/// Резервы, привязанные к доставке, не напоминаются.
/// </summary>
internal sealed class ReservationReminderJob(SalesDbContext db, IUnitOfWork unitOfWork,
    IPluginSettings settings, IBusinessCalendar calendar, INotificationService notifications,
    IUserDirectory directory, TimeProvider clock) : IScheduledJob
{
    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        var config = await settings.GetAsync("sales", cancellationToken);
        // Defaults to one day; zero or a negative value turns reminders off.
        var days = config.Int("reservation.remind_days", 1);
        if (days <= 0) { context.Log("Reminders are switched off (0 days)."); return JobResult.Success("0"); }
        // Today the 10th with 2 days gives the 12th; reservations already past that date also
        // qualify.
        var last = calendar.Today.AddDays(days);

        var count = await unitOfWork.ExecuteAsync(async ct =>
        {
            var orders = await db.Orders
                .Include(o => o.Reservations)
                .Where(o => o.Reservations.Any(r => !r.Released && r.RemindedAt == null && !r.DeliveryId.HasValue
                                                    && r.UntilDate != null && r.UntilDate <= last))
                .ToListAsync(ct);
            foreach (var order in orders)
            {
                // Include loads every reservation of the order, so each is checked again; a null
                // UntilDate fails the comparison.
                foreach (var reservation in order.Reservations)
                {
                    if (!reservation.Released && reservation.RemindedAt == null
                        && !reservation.DeliveryId.HasValue && reservation.UntilDate <= last)
                    {
                        // The mark is set even when no recipient is found, so such reservations
                        // are never reminded again.
                        reservation.RemindedAt = clock.GetUtcNow().UtcDateTime;
                    }
                }
                var recipient = await OrderPeople.RecipientAsync(directory, order.CreatedById, ct);
                if (recipient is null) { continue; }
                var parameters = new Dictionary<string, string?>
                {
                    ["order"] = order.DocumentNumber, ["until"] = last.ToString("yyyy-MM-dd"),
                };
                VipChecks.AddColor(parameters, order.Color);
                await notifications.EnqueueAsync(new NotificationRequest(NotificationTemplates.ReservationEnds,
                    parameters, recipient, Channel: NotificationChannel.Telegram), ct);
            }
            // Counts matched orders, including those skipped for lack of a recipient.
            return orders.Count;
        }, cancellationToken);
        context.Log($"Reminders of ending reservations: {count}.");
        return JobResult.Success(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
