using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Scheduled job: remind to settle (invoice) an issued advance.</summary>
/// <remarks>
/// Runs only on a business day per the calendar. It finds the payments that still need an
/// advance invoice and for which <see cref="AdvanceReminderRules"/> give a reminder. Each
/// reminded payment is marked with the day (<see cref="Settlement.AdvanceRemindedOn"/>), so
/// the job sends at most one reminder about a payment a day. The number of days before the
/// deadline comes from the setting <c>advance.remind_days</c>.
/// <para>
/// The recipients are the active members of the group named in the settings. If there is no
/// group – no reminders, and in the log a hint of where to set it.
/// </para>
/// </remarks>
public sealed class AdvanceInvoiceRemindersJob(IServiceScopeFactory scopes) : IScheduledJob
{
    public const string Key = "finance.advance-invoices";

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;

        // The whole run, including the reminder marks, goes through one unit-of-work call.
        var count = await services.GetRequiredService<IUnitOfWork>()
            .ExecuteAsync(ct => RunAsync(services, context, ct), cancellationToken);

        return count < 0 ? JobResult.Warning("no recipients: set the group in Plugin settings → Finance")
                         : JobResult.Success($"{count}");
    }

    private static async Task<int> RunAsync(IServiceProvider services, JobContext context,
        CancellationToken ct)
    {
        var calendar = services.GetRequiredService<IBusinessCalendar>();
        var today = calendar.Today;
        if (!calendar.IsWorkingDay(today))
        {
            context.Log($"{today:yyyy-MM-dd} is a day off – no reminders.");
            return 0;
        }

        var settings = await services.GetRequiredService<IPluginSettings>().GetAsync("finance", ct);
        var days = settings.Int("advance.remind_days", 5);
        var db = services.GetRequiredService<FinanceDbContext>();

        // The query filters only on source, missing invoice and today's mark. NeedsAdvanceInvoice
        // and the reminder rule run in memory on the loaded settlements with their allocations.
        var payments = (await db.Settlements.Include(s => s.Allocations)
                .Where(s => s.Source == SettlementSource.OrderPayment
                    && s.AdvanceInvoiceId == null
                    && s.AdvanceRemindedOn != today)
                .ToListAsync(ct))
            .Where(s => s.NeedsAdvanceInvoice)
            .Select(s => (Settlement: s, Reminder: AdvanceReminderRules.For(s.IssueDate, today, days, calendar)))
            .Where(x => x.Reminder != AdvanceReminder.None)
            .ToList();

        // Returning before the recipient lookup means a missing group gives no warning on days
        // with nothing to remind.
        if (payments.Count == 0) return 0;

        var recipients = await RecipientsAsync(services, settings.Text("advance.notify_group"), ct);
        if (recipients.Count == 0)
        {
            context.Log($"{payments.Count} payment(s) need an advance invoice, but no group is set for the reminders.");
            // ExecuteAsync turns -1 into a warning. No payment is marked, so the same payments
            // come up again on the next run.
            return -1;
        }

        var notifications = services.GetRequiredService<INotificationService>();
        var orders = services.GetRequiredService<ISalesOrderLookup>();
        var urls = services.GetRequiredService<IPublicUrls>();
        var sent = 0;

        foreach (var (payment, reminder) in payments)
        {
            // Order payments are expected to carry the order id. If it is null, Value throws and
            // the run stops.
            var orderId = payment.SourceDocumentId!.Value;
            var snapshot = await orders.GetAsync(orderId, ct);

            var variables = new Dictionary<string, string>
            {
                ["order"] = snapshot?.Number ?? "?",
                ["customer"] = payment.CustomerName,
                ["amount"] = payment.Amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")),
                ["received"] = payment.IssueDate.ToString("dd.MM.yyyy"),
                ["deadline"] = payment.AdvanceInvoiceDeadline.ToString("dd.MM.yyyy"),
                ["link"] = urls.App($"/sales/orders/{orderId}?advance=1"),
            };

            // None was filtered out above, so anything other than Overdue or MonthEnd gets the due
            // notice.
            var template = reminder == AdvanceReminder.Overdue
                ? "finance.advance_invoice_overdue"
                : reminder == AdvanceReminder.MonthEnd
                    ? "finance.advance_invoice_month_end"
                    : "finance.advance_invoice_due";

            foreach (var user in recipients)
                await notifications.EnqueueAsync(new NotificationRequest
                {
                    Recipient = new NotificationRecipient(user.DisplayName, UserId: user.Id),
                    Template = template,
                    Parameters = variables,
                    Reference = $"finance.order-payment:{payment.Number}",
                }, ct);

            // The query compares AdvanceRemindedOn with today, so this mark makes a second run on
            // the same day skip this payment.
            payment.MarkAdvanceReminded(today);
            sent++;
        }

        context.Log($"Reminders about {sent} payment(s) to {recipients.Count} user(s).");
        return sent;
    }

    /// <summary>Active users of the group named in the settings – no group or an invalid one: none.</summary>
    private static async Task<IReadOnlyList<DirectoryUser>> RecipientsAsync(IServiceProvider services,
        string? group, CancellationToken ct)
    {
        // A null, empty or malformed setting gives no recipients, which ends in the -1 warning.
        if (!Guid.TryParse(group, out var groupId)) return [];

        var directory = services.GetRequiredService<IUserDirectory>();

        var members = (await directory.GetMembersAsync(groupId, ct)).ToHashSet();

        return (await directory.GetUsersAsync(ct))
            .Where(u => u.Active && members.Contains(u.Id))
            .ToList();
    }
}
