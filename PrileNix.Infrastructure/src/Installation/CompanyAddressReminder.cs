using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Users;
using PrileNix.Infrastructure.Notifications;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Reminder of the address the company is served on – informs every user with the given e-mail address, in every
/// company served with an address. The one who asks only learns that the request was accepted – and nothing about the
/// existence of the company: the mail goes out only from the background, so the recipients cannot be enumerated
/// through it either.
/// </summary>
public sealed class CompanyAddressReminder
{
    public const string Template = "core.company_address";

    private readonly DatabaseCatalog _catalog;
    private readonly Tenancy _tenancy;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _clock;
    private readonly ILogger<CompanyAddressReminder> _logger;
    private readonly InstallationMail? _mail;

    public CompanyAddressReminder(DatabaseCatalog catalog, Tenancy tenancy, IServiceScopeFactory scopes,
        TimeProvider clock, ILogger<CompanyAddressReminder> logger, InstallationMail? mail = null)
    {
        _catalog = catalog;
        _tenancy = tenancy;
        _scopes = scopes;
        _clock = clock;
        _logger = logger;
        _mail = mail;
    }

    /// <summary>
    /// Fires the reminder into the background and answers at once. Off the cloud nothing is sent. Without a valid
    /// address there is no one to reach and nothing to find out.
    /// </summary>
    public void Remind(string email, string? language)
    {
        // A null e-mail becomes empty and is turned away by the length check. Trimming happens
        // first, so surrounding spaces neither count towards the 256-character cap nor reach the
        // lookup.
        var address = (email ?? "").Trim();
        if (!_tenancy.IsCloud || address.Length > 256 || address.Length == 0)
            return;
        // A malformed address is dropped here, before any company database is opened.
        if (!MailAddress.TryCreate(address, out _)) return;

        // The caller gets no result and no exception, so the reply is the same whether or not any
        // account matches. CancellationToken.None keeps the work from being tied to the caller,
        // and every failure ends in the log.
        _ = Task.Run(async () =>
        {
            try { await SendAsync(address, language, CancellationToken.None); }
            catch (Exception ex) { _logger.LogError(ex, "Reminding the addresses of the companies failed"); }
        });
    }

    /// <summary>
    /// Sends the reminder at once – to every not locked-out user with the given address, in every company served with
    /// an address. Back the number of users addressed, summed over the companies.
    /// </summary>
    public async Task<int> SendAsync(string email, string? language, CancellationToken cancellationToken)
    {
        // A user is found only if NormalizedEmail was stored in this same trimmed, upper-invariant
        // form.
        var normalized = email.Trim().ToUpperInvariant();
        // Read once, so every company is judged against the same instant. A lockout ending exactly
        // now no longer excludes the user.
        var now = _clock.GetUtcNow();

        // Checked once, and the same path then applies to every company.
        var direct = _mail is not null && await _mail.IsConfiguredAsync(cancellationToken);

        var sent = 0;
        // Companies without an address have no URL to send, and unserved companies are skipped.
        foreach (var database in _catalog.All.Where(d => d.Address is not null && _catalog.IsServed(d.Key)))
        {
            // The service scope is created after the company's database scope is entered, so the
            // services resolved from it are taken inside that company.
            using var scoped = DatabaseScope.Enter(database.Key);
            await using var scope = _scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<Persistence.CoreDbContext>();

            var users = await db.Users.AsNoTracking()
                .Where(u => u.NormalizedEmail == normalized
                            && (u.LockoutEnd == null || u.LockoutEnd <= now))
                .Select(u => new { u.Id, u.UserName, u.FirstName, u.LastName })
                .ToListAsync(cancellationToken);
            // With no match, no URL is built and nothing is counted.
            if (users.Count == 0) continue;

            // Address is never null here because of the filter above.
            var url = _tenancy.CompanyUrl(database.Address!);
            if (direct)
            {
                // With the installation's own mail configured the reminder goes without the queue – the subject with
                // the body is rendered here, at this event's language.
                var (subjectTemplate, bodyTemplate) = scope.ServiceProvider.GetRequiredService<NotificationTemplates>()
                    .Defaults(Template, NotificationTemplates.Language(language));
                foreach (var user in users)
                {
                    var parameters = new Dictionary<string, string>
                    {
                        ["company"] = database.Name, ["address"] = url,
                        ["name"] = UserNames.Display(user.FirstName, user.LastName, user.UserName)
                    };
                    // The recipient is the address as typed, only trimmed, not its upper-case
                    // form.
                    await _mail!.SendAsync(email.Trim(), user.UserName,
                        NotificationTemplates.Render(subjectTemplate, parameters),
                        NotificationTemplates.Render(bodyTemplate, parameters), cancellationToken);
                }
                // This counts users addressed, not confirmed deliveries. A throwing send ends the
                // whole run, and the remaining companies are not reached.
                sent += users.Count;
                continue;
            }

            var notifications = scope.ServiceProvider.GetRequiredService<INotificationService>();
            // All of one company's enqueues run inside one unit of work.
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
            {
                foreach (var user in users)
                    await notifications.EnqueueAsync(new NotificationRequest
                    {
                        Template = Template, OnlyPreferredChannel = true, Language = language,
                        Recipient = new NotificationRecipient(
                            user.UserName,
                            email.Trim(),
                            null,
                            user.Id,
                            null,
                            "email"),
                        Parameters = new Dictionary<string, string>
                        {
                            ["company"] = database.Name, ["address"] = url,
                            ["name"] = UserNames.Display(user.FirstName, user.LastName, user.UserName)
                        },
                        Reference = Template + ":" + user.UserName
                    }, ct);
            }, cancellationToken);
            // This counts requests enqueued, not mails delivered.
            sent += users.Count;
        }
        return sent;
    }
}
