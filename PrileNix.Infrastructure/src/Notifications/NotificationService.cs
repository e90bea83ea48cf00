/*
 * Turns a notification request into one pending outbox row, with the subject, body and optional
 * short body rendered from the request's parameters. The text comes from a stored template row for
 * the exact language, or from the registered defaults when there is none. Missing contact details
 * are filled in first from the user record and then from the customer phone sources. The row is
 * only added to the context and not saved here, so it must be queued inside an active unit of work
 * that the caller then saves.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// Queues notifications into the transactional outbox. The rows are written in the caller's
/// current unit of work, so they are saved together with the caller's changes.
/// The message is stored fully rendered, so what was sent stays readable.
/// </summary>
public sealed class NotificationService : INotificationService
{
    private CoreDbContext _db;
    private IUnitOfWork _unitOfWork;
    private NotificationTemplates _templates;
    private TimeProvider _clock;
    /// <summary>
    /// Optional phone sources for customers, tried in the order they were supplied; null means none
    /// were supplied.
    /// </summary>
    private IEnumerable<INotificationCustomerPhones>? _customerPhones;

    public NotificationService(
        CoreDbContext db,
        IUnitOfWork unitOfWork,
        NotificationTemplates templates,
        TimeProvider clock,
        IEnumerable<INotificationCustomerPhones>? customerPhones = null)
    {
        _db = db;
        _unitOfWork = unitOfWork;
        _templates = templates;
        _clock = clock;
        _customerPhones = customerPhones;
    }

    public async Task<Guid> EnqueueAsync(
        NotificationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Without an active unit of work the added row could never be saved, so the call fails
        // before doing any work.
        if (!_unitOfWork.IsActive)
            throw new InvalidOperationException("Notifications must be queued inside a unit of work.");

        var template = _templates.Get(request.Template);
        var language = NotificationTemplates.Language(request.Language);

        // A stored row for the exact language, otherwise the registered defaults.
        var stored = await _db.NotificationTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Key == template.Key && t.Language == language, cancellationToken);

        var (subject, body) = stored is not null
            ? (stored.Subject, stored.Body)
            : _templates.Defaults(template.Key, language);

        // The short body comes from the same source as the subject and body.
        var shortBody = stored is not null ? stored.ShortBody : _templates.DefaultShort(template.Key, language);
        // A single timestamp serves as both CreatedAt and the earliest NextAttemptAt, so the two
        // always match for immediate sends.
        var now = _clock.GetUtcNow();

        var recipient = request.Recipient;
        // Runs only when the caller gives a user but no email. The user's email replaces the
        // missing one, and becomes null if no user matches. A phone is taken only if it is
        // confirmed and the request does not limit delivery to the preferred channel.
        if (recipient is { UserId: { } userId, Email: null })
        {
            var user = await _db.Users.AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => new { u.Email, u.UserName, Phone = u.PhoneNumberConfirmed ? u.PhoneNumber : null })
                .FirstOrDefaultAsync(cancellationToken);

            recipient = recipient with
            {
                Email = user?.Email,
                Name = recipient.Name ?? user?.UserName,
                Phone = recipient.Phone ?? (!request.OnlyPreferredChannel
                    ? user?.Phone
                    : null),
            };
        }

        if (recipient is { CustomerId: { } customerId, Phone: null } && !request.OnlyPreferredChannel)
        {
            // Each source is asked in turn until one returns a phone; a null answer moves on to
            // the next source.
            foreach (var phones in _customerPhones ?? [])
            {
                if (recipient.Phone is not null)
                    break;

                recipient = recipient with
                {
                    Phone = await phones.PhoneAsync(customerId, cancellationToken),
                };
            }
        }

        var entry = new NotificationEntry
        {
            Template = template.Key,
            Language = language,

            RecipientName = Clip(recipient.Name, 200),
            Email = Clip(recipient.Email, 256),
            Phone = Clip(recipient.Phone, 32),
            UserId = recipient.UserId,
            CustomerId = recipient.CustomerId,
            PreferredChannel = recipient.PreferredChannel,
            OnlyPreferredChannel = request.OnlyPreferredChannel,

            Subject = Clip(NotificationTemplates.Render(subject, request.Parameters), 300),
            Body = Clip(NotificationTemplates.Render(body, request.Parameters), 8000),
            ShortBody = shortBody is null ? null : Clip(NotificationTemplates.Render(shortBody, request.Parameters), 600),

            Attachments = JsonSerializer.Serialize(request.Attachments),
            Reference = Clip(request.Reference, 200),

            Status = NotificationStatus.Pending,
            CreatedAt = now,
            SendAt = request.SendAt,
            NextAttemptAt = request.SendAt is { } sendAt && sendAt > now ? sendAt : now,
        };

        _db.Notifications.Add(entry);

        return entry.Id;
    }

    private static string? Clip(string? text, int length)
    {
        // Blank or whitespace-only text is stored as null, not as an empty value.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Text that fits is trimmed. Longer text is cut to its first length characters without
        // trimming, so a 250-character name with a limit of 200 keeps characters 0 to 199.
        return text.Length <= length ? text.Trim() : text[..length];
    }
}
