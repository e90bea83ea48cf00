using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// The notifications page's work: the queue (filtered, paged), resend /
/// cancel, the message templates (the defaults as fallback, the edited
/// versions from the database), and the test message. Own commands over the
/// entries — retry resets the delivery state, which isn't something the
/// producers ever do (they only enqueue).
/// </summary>
public sealed class NotificationAdminService(
    CoreDbContext db,
    IUnitOfWork unitOfWork,
    NotificationTemplates templates,
    INotificationService notifications,
    IEnumerable<INotificationChannel> channels,
    TimeProvider clock)
{
    /// <summary>The channels the installation can deliver through.</summary>
    public IReadOnlyList<string> Channels =>
        [.. channels.Select(c => c.Name).Order(StringComparer.Ordinal)];

    public async Task<NotificationPageDto> GetAsync(
        NotificationStatus? status,
        string? search,
        int skip,
        int take,
        CancellationToken cancellationToken)
    {
        IQueryable<NotificationEntry> query = db.Notifications.AsNoTracking();

        if (status is { } s)
        {
            query = query.Where(n => n.Status == s);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text is matched anywhere in the field and, through ILIKE,
            // case-insensitively. Nullable columns compare as empty text.
            string pattern = $"%{search.Trim()}%";
            query = query.Where(n =>
                EF.Functions.ILike(n.Subject, pattern)
                || EF.Functions.ILike(n.Email ?? "", pattern)
                || EF.Functions.ILike(n.RecipientName ?? "", pattern)
                || EF.Functions.ILike(n.Reference ?? "", pattern));
        }

        // The count runs on the filtered query before paging, so the total is the number of
        // matches, not the page size.
        int total = await query.CountAsync(cancellationToken);
        List<NotificationEntry> page = await query
            .OrderByDescending(n => n.CreatedAt)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync(cancellationToken);

        return new NotificationPageDto(total, [.. page.Select(ToDto)]);
    }

    /// <summary>
    /// Sends again: back to pending and attempts reset, with no backoff — the
    /// next send round takes it.
    /// </summary>
    public Task RetryAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            NotificationEntry entry =
                await db.Notifications.SingleOrDefaultAsync(n => n.Id == id, ct)
                ?? throw new NotFoundException("Notification", id);

            // Only a sent entry is refused. Any other status, cancelled included, goes back to
            // pending.
            if (entry.Status == NotificationStatus.Sent)
            {
                throw new DomainException("notification_already_sent");
            }

            entry.Status = NotificationStatus.Pending;
            entry.Attempts = 0;
            entry.LastError = null;
            // Due immediately, and attempts count from zero again.
            entry.NextAttemptAt = clock.GetUtcNow();
        }, cancellationToken);

    public Task CancelAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            NotificationEntry entry =
                await db.Notifications.SingleOrDefaultAsync(n => n.Id == id, ct)
                ?? throw new NotFoundException("Notification", id);

            // Only pending, failed or channel-less entries can be cancelled. Sent or already
            // cancelled ones throw.
            if (entry.Status is not (NotificationStatus.Pending
                or NotificationStatus.Failed or NotificationStatus.NoChannel))
            {
                throw new DomainException("notification_already_sent");
            }

            entry.Status = NotificationStatus.Cancelled;
        }, cancellationToken);

    /// <summary>
    /// The templates in the language: every registered template with its model,
    /// the edited version of the language when there is one (otherwise the
    /// language's defaults are shown and it reads as unedited).
    /// </summary>
    public async Task<IReadOnlyList<NotificationTemplateDto>>
        GetTemplatesAsync(string language, CancellationToken cancellationToken)
    {
        // Normalised first so the lookup matches the language the entries were saved under.
        language = NotificationTemplates.Language(language);

        Dictionary<string, NotificationTemplateEntry> stored = await db
            .NotificationTemplates
            .AsNoTracking()
            .Where(t => t.Language == language)
            .ToDictionaryAsync(t => t.Key, cancellationToken);

        // Ordinal key order keeps the list stable regardless of culture.
        return templates.All
            .OrderBy(t => t.Key, StringComparer.Ordinal)
            .Select(t =>
            {
                (string subject, string body) = stored.TryGetValue(t.Key, out NotificationTemplateEntry? s)
                    ? (s.Subject, s.Body)
                    : templates.Defaults(t.Key, language);

                return new NotificationTemplateDto(
                    t.Key, t.TitleKey, t.Parameters, language,
                    subject, body, IsOverridden: s is not null)
                {
                    ShortBody = s is not null
                        ? s.ShortBody
                        : templates.DefaultShort(t.Key, language),
                };
            })
            .ToList();
    }

    public async Task SaveTemplateAsync(
        string key, string language,
        SaveNotificationTemplateRequest request,
        CancellationToken cancellationToken)
    {
        // Only the lookup of the key matters here. The result isn't kept, and it runs before any
        // write.
        templates.Get(key);
        language = NotificationTemplates.Language(language);

        // Limits apply to the untrimmed text: subject up to 300 characters, body up to 8000,
        // neither blank.
        if (string.IsNullOrWhiteSpace(request.Subject)
            || request.Subject.Length > 300
            || string.IsNullOrWhiteSpace(request.Body)
            || request.Body.Length > 8000)
        {
            throw new DomainException("notification_template_invalid", 300, 8000);
        }

        // The short body is measured after trimming. A null short body passes this check.
        if (request.ShortBody?.Trim().Length > 600)
        {
            throw new DomainException("notification_short_too_long", 600);
        }

        // The key comes first and the language second, in the entry's composite key.
        NotificationTemplateEntry? entry = await db.NotificationTemplates
            .FindAsync([key, language], cancellationToken);

        if (entry is null)
        {
            // Empty placeholders only, overwritten just below before anything is saved.
            entry = new NotificationTemplateEntry
            {
                Key = key,
                Language = language,
                Subject = "",
                Body = "",
            };

            db.NotificationTemplates.Add(entry);
        }

        entry.Subject = request.Subject.Trim();
        entry.Body = request.Body.Trim();
        // A whitespace-only short body is stored as null, which reads as none.
        entry.ShortBody = string.IsNullOrWhiteSpace(request.ShortBody)
            ? null
            : request.ShortBody.Trim();
        entry.UpdatedAt = clock.GetUtcNow();

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Back to the language's defaults — the edited version deleted.</summary>
    public Task ResetTemplateAsync(
        string key, string language, CancellationToken cancellationToken)
    {
        language = NotificationTemplates.Language(language);
        return db.NotificationTemplates
            .Where(t => t.Key == key && t.Language == language)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Enqueues a test message with the template's placeholders filled by their
    /// own names in brackets, to the given address or phone — straight
    /// through the queue like every other (the send round, the channel and the
    /// addressing all as they'd be for real).
    /// </summary>
    public Task<Guid> SendTestAsync(
        TestNotificationRequest request, CancellationToken cancellationToken)
    {
        NotificationTemplateRegistration template = templates.Get(request.Template);
        if (string.IsNullOrWhiteSpace(request.Email)
            && string.IsNullOrWhiteSpace(request.Phone))
        {
            throw new DomainException("notification_address_required");
        }

        // With no e-mail the channel is forced to "sms". Otherwise it is left to the notification
        // service.
        return unitOfWork.ExecuteAsync(ct => notifications.EnqueueAsync(
            new NotificationRequest
            {
                Template = template.Key,
                Language = request.Language,
                Recipient = new NotificationRecipient(
                    null,
                    request.Email?.Trim(),
                    request.Phone?.Trim(),
                    PreferredChannel: string.IsNullOrWhiteSpace(request.Email) ? "sms" : null),
                Parameters = template.Parameters.ToDictionary(
                    p => p, p => $"[{p}]"),
                Reference = "test",
            },
            ct),
            cancellationToken);
    }

    private static NotificationDto ToDto(NotificationEntry n) => new(
        n.Id, n.Template, n.Language, n.RecipientName, n.Email, n.Phone,
        n.Subject, n.Body, n.Reference, n.Status, n.Channel, n.Address,
        n.Attempts, n.LastError, n.CreatedAt, n.SendAt, n.SentAt)
    {
        ShortBody = n.ShortBody,
    };
}
