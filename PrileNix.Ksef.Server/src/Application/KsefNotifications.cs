/*
 * Turns KSeF events into queued notifications for the active members of one user group, whose id
 * is read from the "ksef" plugin settings under "notify_group". Each public method builds a
 * template name, string parameters and a reference, then hands them to SendAsync. SendAsync
 * resolves the group, filters the user list and enqueues one request per recipient. Nothing is
 * queued when the setting does not parse as a GUID.
 */
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using Microsoft.Extensions.Localization;

namespace PrileNix.Ksef.Server.Application;

public sealed class KsefNotifications(
    INotificationService notifications,
    IPluginSettings settings,
    IUserDirectory directory,
    IPublicUrls urls,
    IStringLocalizer localizer)
{
    /// <summary>
    /// The reference carries the document number, so every rejection notice for the same document
    /// shares one reference.
    /// </summary>
    public Task RejectedAsync(KsefSubmission submission, CancellationToken cancellationToken) =>
        SendAsync(
            "ksef.rejected",
            new Dictionary<string, string>
            {
                ["number"] = submission.DocumentNumber,
                ["message"] = submission.Message ?? "",
                ["link"] = urls.App($"/sales/documents/{submission.DocumentId}")
            },
            "ksef.submission:" + submission.DocumentNumber,
            cancellationToken);

    /// <summary>
    /// The enum member name forms the resource key, so the recipient sees localized status text
    /// rather than the raw enum value.
    /// </summary>
    public Task StatusChangedAsync(KsefAvailability availability, string? message, CancellationToken cancellationToken) =>
        SendAsync(
            "ksef.status_changed",
            new Dictionary<string, string>
            {
                ["status"] = localizer[$"Enum.KsefAvailability.{availability}"].Value,
                ["message"] = message ?? ""
            },
            "ksef.status",
            cancellationToken);

    private async Task SendAsync(
        string template,
        Dictionary<string, string> parameters,
        string reference,
        CancellationToken cancellationToken)
    {
        var values = await settings.GetAsync("ksef", cancellationToken);
        // A missing or malformed group id silently turns notifications off rather than failing the
        // caller.
        if (Guid.TryParse(values.Text("notify_group"), out var groupId) is false) return;

        // Members go into a hash set so that each user check below is a constant-time lookup.
        var members = (await directory.GetMembersAsync(groupId, cancellationToken)).ToHashSet();
        var users = await directory.GetUsersAsync(cancellationToken);
        // Only users who are both active and in the group receive a request, and all of them share
        // the same parameters dictionary.
        foreach (var user in users.Where(u => u.Active && members.Contains(u.Id)))
            await notifications.EnqueueAsync(
                new NotificationRequest
                {
                    Template = template,
                    Recipient = new NotificationRecipient(user.DisplayName, UserId: user.Id),
                    Parameters = parameters,
                    Reference = reference
                },
                cancellationToken);
    }
}
