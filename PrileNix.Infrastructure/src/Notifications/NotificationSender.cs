using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Printing;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// Sends what is queued: reads the message, chooses a channel, retries with a growing delay,
/// gives up after a few attempts.
/// </summary>
public sealed class NotificationSender
{
    /// <summary>
    /// The outcome of a batch. NoChannel counts messages whose recipient no channel can reach: they are
    /// paused, so the rest of the queue does not wait with them.
    /// </summary>
    public sealed record Result(int Sent, int Failed, int NoChannel)
    {
        public int Total => Sent + Failed + NoChannel;
    }

    /// <summary>
    /// How long a message may wait for its printed attachment, counted from when it was queued, before a
    /// blocked print counts as an ordinary failure.
    /// </summary>
    public static readonly TimeSpan PrintWait = TimeSpan.FromDays(2);

    /// <summary>
    /// The pause between checks while a message waits for its printed attachment.
    /// </summary>
    public static readonly TimeSpan PrintRetry = TimeSpan.FromMinutes(10);

    private readonly INotificationChannel[] _channels;
    private readonly CoreDbContext _db;
    private readonly IUnitOfWork _uow;
    private readonly PrintService _printing;
    private readonly TimeProvider _clock;
    private readonly ILogger<NotificationSender> _logger;
    private readonly PluginAvailability? _availability;
    private readonly ICurrentDatabase? _database;
    private readonly IEnumerable<NotificationFileSourceRegistration>? _sources;
    private readonly IServiceProvider? _services;

    /// <summary>
    /// The delay after the first, second, third and fourth failed attempt.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1)
    ];

    public NotificationSender(CoreDbContext db, IUnitOfWork unitOfWork, IEnumerable<INotificationChannel> channels,
        PrintService printing, TimeProvider clock, ILogger<NotificationSender> logger, PluginAvailability? availability = null,
        ICurrentDatabase? database = null, IEnumerable<NotificationFileSourceRegistration>? sources = null,
        IServiceProvider? services = null)
    {
        _db = db;
        _uow = unitOfWork;
        _printing = printing;
        _clock = clock;
        _logger = logger;
        _availability = availability;
        _database = database;
        _sources = sources;
        _services = services;
        // Copied once, so each choice enumerates the same channels.
        _channels = channels.ToArray();
    }

    /// <summary>
    /// What a test database does with a message when it has no test address: never sends it to where the
    /// real product would, and leaves a reason, not an error.
    /// </summary>
    public const string TestNotSent = "Test database without a test address: not sent.";

    /// <summary>
    /// Sends one message after another until nothing is due, up to a batch.
    /// </summary>
    public async Task<Result> SendDueAsync(int batchSize, CancellationToken cancellationToken)
    {
        var sent = 0;
        var failed = 0;
        var noChannel = 0;

        // A batch size of zero or less takes nothing and returns all zeros.
        for (var i = 0; i < batchSize; i++)
        {
            var status = await SendNextAsync(cancellationToken);
            if (status is null)
            {
                break;
            }

            switch (status)
            {
                case NotificationStatus.Sent: sent++; break;
                case NotificationStatus.Paused: noChannel++; break;
                // Anything but Sent or Paused counts as failed here, including NotSent on a test
                // database and a message still Pending for a retry or a print.
                default: failed++; break;
            }
        }

        return new Result(sent, failed, noChannel);
    }

    private async Task<NotificationStatus?> SendNextAsync(CancellationToken cancellationToken)
    {
        return await _uow.ExecuteAsync(async ct =>
        {
            var now = _clock.GetUtcNow();
            // Status is compared as its name, so the stored status text must match the enum
            // member's name.
            var pending = nameof(NotificationStatus.Pending);

            // PostgreSQL skips rows another transaction has locked instead of waiting for them, so
            // senders running at once each take a different due message while the lock is held. EF
            // Core reads a scalar query's column by the name Value.
            var ids = await _db.Database
                .SqlQuery<Guid>($"""
                    SELECT "Id" AS "Value" FROM core.notifications
                    WHERE "Status" = {pending} AND "NextAttemptAt" <= {now}
                    ORDER BY "NextAttemptAt"
                    LIMIT 1
                    FOR UPDATE SKIP LOCKED
                    """)
                .ToListAsync(ct);

            if (ids.Count == 0)
            {
                // Null ends the batch early in SendDueAsync.
                return (NotificationStatus?)null;
            }

            var entry = await _db.Notifications.SingleAsync(n => n.Id == ids[0], ct);
            var recipient = new NotificationRecipient(entry.RecipientName, entry.Email, entry.Phone, entry.UserId, entry.CustomerId, entry.PreferredChannel);

            // Refused channels count as not available, so the same attempt does not try the same
            // provider again.
            var refused = new HashSet<INotificationChannel>();

            var (channel, address) = await ChooseAsync(entry, recipient, refused, ct);

            if (channel is null)
            {
                // Paused, not failed: the recipient may yet get an address a channel can reach.
                entry.Status = NotificationStatus.Paused;
                // Attempts is not raised, so a pause costs no attempt.
                entry.LastError = "No channel can reach the recipient.";
                return entry.Status;
            }

            // On a test database the message goes only to the test address, by email; without a test
            // address it is not sent and the reason stays.
            var subject = entry.Subject;
            var redirected = false;
            if (_database?.IsTest == true)
            {
                var test = SafeMode.TestRecipient(_database);
                if (test is null)
                {
                    // Set before Attempts is raised, so this outcome counts no attempt.
                    entry.Status = NotificationStatus.NotSent;
                    entry.LastError = TestNotSent;
                    return entry.Status;
                }

                // The real address is kept only to be named in the redirected subject;
                // entry.Subject itself is not changed.
                var original = address;
                redirected = true;
                (channel, address) = await ChooseAsync(entry,
                    new NotificationRecipient(entry.RecipientName, test, null, null, null, "email"), refused, ct);
                if (channel is null)
                {
                    // A test address exists but nothing can reach it: paused, like the other case.
                    entry.Status = NotificationStatus.Paused;
                    entry.LastError = "No channel can reach the test address.";
                    return entry.Status;
                }
                subject = SafeMode.RedirectedSubject(subject, original);
            }

            // Raised before sending so that the backoff below uses this attempt's number. A
            // blocked print lowers it again.
            entry.Attempts++;
            try
            {
                var files = await AttachmentsAsync(entry, ct);
                while (channel is not null)
                {
                    entry.Channel = channel.Name;
                    // Records the channel and address last tried. On a test database this is the
                    // test address.
                    entry.Address = address!;

                    try
                    {
                        await channel.SendAsync(new NotificationMessage(
                            address!, entry.RecipientName, subject, entry.Body ?? "", files)
                        {
                            Id = entry.Id,
                            Template = entry.Template,
                            ShortBody = entry.ShortBody
                        }, ct);

                        entry.Status = NotificationStatus.Sent;
                        entry.SentAt = _clock.GetUtcNow();
                        entry.LastError = null;
                        return entry.Status;
                    }
                    catch (NotificationRefusedException ex)
                    {
                        // Retrying later is pointless when the address is refused: so it moves on to the
                        // next channel now, or fails at the end. Anything else is retried as usual.
                        _logger.LogWarning("Notification {Id}: {Channel} refused it ({Reason}).", entry.Id, channel.Name, ex.Message);
                        // LastError is capped at 1000 characters.
                        entry.LastError = ex.Message.Length <= 1000 ? ex.Message : ex.Message[..1000];
                        refused.Add(channel);
                        if (redirected)
                        {
                            // A redirected test message goes only to the test address: no other channel
                            // is tried.
                            channel = null;
                            address = null;
                        }
                        else
                        {
                            (channel, address) = await ChooseAsync(entry, recipient, refused, ct);
                        }
                    }
                }
                // Reached only when every reachable channel refused the message. It fails at once,
                // whatever the attempt count, and is not retried.
                entry.Status = NotificationStatus.Failed;
            }
            catch (PrintBlockedException ex) when (_clock.GetUtcNow() - entry.CreatedAt < PrintWait)
            {
                // Not an error: the attachment is not printed yet. Come back for it a few minutes later,
                // until the wait is over.
                entry.Attempts--;
                entry.LastError = $"Waiting for the attachment: {ex.Code}";
                // The status stays Pending, so it is picked up again in ten minutes. For example,
                // a message queued at 10:00 keeps waiting until 10:00 two days later. After that
                // the filter above is false, and the next catch counts the blocked print as a
                // failed attempt.
                entry.NextAttemptAt = _clock.GetUtcNow() + PrintRetry;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Notification {Id} via {Channel} failed (attempt {Attempt}).",
                    entry.Id, channel?.Name, entry.Attempts);
                entry.LastError = ex.Message.Length <= 1000 ? ex.Message : ex.Message[..1000];

                if (entry.Attempts >= 5)
                {
                    entry.Status = NotificationStatus.Failed;
                }
                else
                {
                    // Attempt 1 waits 1 minute, 2 waits 5, 3 waits 15 and 4 waits an hour. The
                    // fifth failure marks the message Failed. Math.Min keeps the index inside the
                    // array.
                    entry.NextAttemptAt = _clock.GetUtcNow() + Backoff[Math.Min(entry.Attempts, Backoff.Length) - 1];
                }
            }

            return entry.Status;
        }, cancellationToken);
    }

    /// <summary>
    /// The channel and the address to reach the recipient by. Refused channels and those of unavailable
    /// plugins are skipped; the recipient's preferred channel comes first, then email, then the rest by
    /// name and priority.
    /// </summary>
    private async Task<(INotificationChannel? Channel, string? Address)> ChooseAsync(
        NotificationEntry entry, NotificationRecipient recipient, HashSet<INotificationChannel> refused,
        CancellationToken cancellationToken)
    {
        // Rank 0 goes to the preferred channel, 1 to email and 2 to the rest. Within a rank,
        // channels sort by ordinal name, then by higher priority first. The log channel stays a
        // candidate even when only the preferred channel is allowed.
        var rated = _channels
            .Where(c => !refused.Contains(c) && (_availability?.IsTypeAvailable(c.GetType()) ?? true))
            .Where(c => !entry.OnlyPreferredChannel || c.Name == recipient.PreferredChannel
                        || c is LogNotificationChannel)
            .OrderBy(c => c.Name == recipient.PreferredChannel ? 0 : c.Name == "email" ? 1 : 2)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ThenByDescending(c => c.Priority)
            .ToArray();

        // Whether files go with the message, as each channel is told.
        var hasFiles = entry.Attachments is not ("" or "[]");

        (INotificationChannel Channel, string Address)? delivery = null;
        foreach (var channel in rated)
        {
            var address = channel.AddressOf(recipient);
            // A channel with no address for this recipient, or one that is down right now, is
            // skipped.
            if (string.IsNullOrEmpty(address) || !await channel.IsAvailableAsync(cancellationToken))
            {
                continue;
            }

            var choice = await channel.ChooseAsync(new NotificationDelivery(
                entry.Id, entry.Template, address,
                recipient.PreferredChannel, entry.OnlyPreferredChannel, hasFiles), cancellationToken);

            // This channel takes the message at once.
            if (choice == NotificationChoice.Wanted)
            {
                return (channel, address);
            }

            // Otherwise the first channel willing to take it.
            if (choice == NotificationChoice.Possible && delivery is null)
            {
                delivery = (channel, address);
            }
        }

        // Returns the first willing channel in rated order, or nothing when none is willing.
        return delivery is { } chosen ? (chosen.Channel, chosen.Address) : (null, null);
    }

    /// <summary>
    /// Every attachment as bytes, produced at the moment of sending.
    /// </summary>
    private async Task<IReadOnlyList<NotificationFile>> AttachmentsAsync(NotificationEntry entry, CancellationToken cancellationToken)
    {
        // An empty text or a JSON null yields no attachments, as the channel choice reads them.
        var attachments = entry.Attachments is "" ? [] : JsonSerializer.Deserialize<List<NotificationAttachment>>(entry.Attachments) ?? [];
        var files = new List<NotificationFile>();

        foreach (var attachment in attachments)
        {
            switch (attachment.Source)
            {
                // A file the owning plugin produces through the source it registered.
                case { } source:
                    // Files keep the order of the stored attachment list.
                    files.Add(await FileAsync(source, attachment.RecordId, cancellationToken));
                    break;

                // Otherwise a print definition rendered for the record.
                default:
                    var printed = await _printing.RenderForSystemAsync(attachment.PrintDefinition, attachment.RecordId,
                        entry.Language, cancellationToken);
                    files.Add(new NotificationFile(printed.FileName, printed.ContentType, printed.Content));
                    break;
            }
        }

        return files;
    }

    /// <summary>The file a plugin provides, through the source the owner registered.</summary>
    private async Task<NotificationFile> FileAsync(string source, Guid recordId, CancellationToken cancellationToken)
    {
        var registration = _sources?.FirstOrDefault(s => s.Key == source)
                           ?? throw new InvalidOperationException($"The source of the attached file ({source}) is not available.");
        // A registered source assumes the service provider was injected.
        var provider = (INotificationFileSource)_services!.GetRequiredService(registration.SourceType);

        // A null from the source fails this attempt, which is then retried with the usual backoff.
        return await provider.GetAsync(recordId, cancellationToken)
               ?? throw new InvalidOperationException("The attached file is not kept any more.");
    }
}
