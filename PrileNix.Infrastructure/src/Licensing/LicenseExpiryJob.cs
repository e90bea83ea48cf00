using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>
/// Daily licence check E-mail for the administrators — at 30, 14, 7, 3 and 1 days before the end and,
/// after the end, every day while the grace period lasts.
///
/// <para>Nothing is sent on a test database or without a timed licence.</para>
/// </summary>
public sealed class LicenseExpiryJob(
    LicenseService license,
    ICurrentDatabase database,
    UserManager<AppUser> users,
    INotificationService notifications,
    IUnitOfWork unitOfWork,
    IStringLocalizer localizer)
    : IScheduledJob
{
    /// <summary>
    /// Days are matched exactly, so a day in between sends nothing, and a day on which the job did
    /// not run is never caught up.
    /// </summary>
    private static readonly int[] WarningDays = [30, 14, 7, 3, 1];

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        var notice = license.Notice();

        // A test database, a licence that is absent or not timed, or no day count all end as a
        // success without any message.
        if (database.IsTest || license.License is not { Model: LicenseModel.Timed } current
            || notice.DaysLeft is not { } days)
        {
            return JobResult.Success("-");
        }

        string template;
        // Grace sends every day whatever the count; Active sends only on the listed days; every
        // other state sends nothing.
        if (notice.State is LicenseState.Grace)
            template = "core.license_grace";
        else if (notice.State is LicenseState.Active && WarningDays.Contains(days))
            template = "core.license_expiring";
        else
            return JobResult.Success("-");

        // Recipients: the administrators with an address they can receive, locked-out ones excluded.
        var administrators = (await users.GetUsersInRoleAsync("Administrator"))
            .Where(u => !string.IsNullOrWhiteSpace(u.Email)
                        && (u.LockoutEnd is null || u.LockoutEnd <= DateTimeOffset.UtcNow))
            .ToList();

        await unitOfWork.ExecuteAsync(async ct =>
        {
            // The days parameter goes through Math.Abs, so a negative count such as -2 is sent as
            // 2.
            foreach (var administrator in administrators)
                await notifications.EnqueueAsync(new NotificationRequest
                {
                    Template = template,
                    Recipient = new NotificationRecipient(
                        administrator.UserName!, administrator.Email!, null, administrator.Id),
                    Parameters = new Dictionary<string, string>
                    {
                        ["until"] = current.ExpiresOn!.Value.ToString("yyyy-MM-dd"),
                        ["readOnlyFrom"] = notice.ReadOnlyFrom?.ToString("yyyy-MM-dd") ?? "",
                        ["days"] = Math.Abs(days).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["customer"] = current.CustomerName
                    },
                    // ONE MESSAGE per owner and day: the job runs once a day, and despite that
                    // the reference keeps a double claim from producing a double message.
                    Reference = $"{template}:{current.Id:N}:{license.Today:yyyyMMdd}"
                }, ct);
        }, cancellationToken);

        // The count is of administrators found; with none, nothing is enqueued and the result is
        // "0".
        context.Log(localizer["Job.core.license-expiry.Sent", administrators.Count]);
        return JobResult.Success($"{administrators.Count}");
    }
}
