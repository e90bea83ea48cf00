using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Регламентное задание: предупреждает ответственного, что резерв заканчивается.
/// Напоминание — только для резерва со сроком (режим Until), один раз на срок.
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
            // Only a held reservation with an end date (mode Until) ends; each is reminded once
            // until its term changes.
            var orders = await db.Orders
                .Where(o => (o.Status == SalesOrderStatus.Confirmed || o.Status == SalesOrderStatus.PartiallyShipped)
                            && o.ReserveStock && o.ReservationMode == ReservationMode.Until && !o.ReservationExpired
                            && o.ReservationRemindedAt == null && o.ReservedUntil != null && o.ReservedUntil <= last)
                .ToListAsync(ct);
            foreach (var order in orders)
            {
                // The mark is set even when no recipient is found, so such orders are never
                // reminded again.
                order.MarkReservationReminded(clock.GetUtcNow());
                var recipient = await OrderPeople.RecipientAsync(directory, order.ConfirmedById, ct);
                if (recipient is null) { continue; }
                const string template = "sales.reservation_expiring";
                await notifications.EnqueueAsync(new NotificationRequest
                {
                    Template = template,
                    Recipient = recipient,
                    Parameters = new Dictionary<string, string>
                    {
                        ["number"] = order.Number, ["until"] = order.ReservedUntil!.Value.ToString("yyyy-MM-dd"),
                    },
                    Reference = $"{template}:{order.Id}:{order.ReservedUntil:yyyy-MM-dd}"
                }, ct);
            }
            // Counts matched orders, including those skipped for lack of a recipient.
            return orders.Count;
        }, cancellationToken);
        context.Log($"Reminders of ending reservations: {count}.");
        return JobResult.Success(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
