using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Server.Application;

// Fires Automation events for received emails (`mail.received`). Exposes the same
// placeholders the automation editor advertises, resolved from the mail archive:
// {{from}} {{fromName}} {{to}} {{cc}} {{subject}} {{body}} {{account}} {{folder}}
// {{colors}} {{attachments}} {{customerGroup}}.
public sealed class MailAutomationEvents(MailDbContext db, IAutomationEvents events, ICustomerLookup customers)
    : IAutomationHistory
{
    /// <summary>
    /// "accountId" is emitted as well but is not listed here.
    /// </summary>
    public static readonly string[] Fields =
    [
        "from", "fromName", "to", "cc", "subject", "body", "account", "folder",
        "colors", "attachments", "customerGroup",
    ];

    /// <summary>
    /// Caps how many ids go into one Contains query.
    /// </summary>
    private const int Batch = 200;

    // Realtime path: called right after a message is stored. Loads just this message and raises
    // the same event the history scan would build — same fields, same thread key, same
    // colors/attachments/customerGroup. Caller-supplied fields are layered on top.
    public async Task RaiseAsync(string source, Guid messageId, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? extra = null, DateTimeOffset? at = null)
    {
        var message = await db.Messages.AsNoTracking().Include(m => m.Links)
            .SingleOrDefaultAsync(m => m.Id == messageId, cancellationToken);
        if (message is null) return;

        var evt = (await BuildAsync(source, new List<MailMessage>(1) { message }, cancellationToken)).Single();
        // The cast holds because BuildAsync always builds a Dictionary. Extra fields overwrite
        // built ones that have the same key.
        foreach (var (key, value) in extra ?? new Dictionary<string, string>())
            ((Dictionary<string, string>)evt.Fields)[key] = value;
        await events.RaiseAsync(evt with { At = at ?? DateTimeOffset.UtcNow }, cancellationToken);
    }

    public bool Supports(string source) => source == "mail.received";

    public async IAsyncEnumerable<AutomationEvent> EventsAsync(string source, DateTimeOffset since,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The history skips accounts with sync turned off or hidden from the inbox. The realtime
        // path does not apply this filter.
        var hidden = await db.Accounts.AsNoTracking().Where(a => !a.IsActive)
            .Select(a => a.Id).ToListAsync(cancellationToken);
        // Only messages dated strictly after since are included.
        var ids = await db.Messages.AsNoTracking()
            .Where(m => m.Date > since && !hidden.Contains(m.AccountId))
            .OrderBy(m => m.Date).Select(m => m.Id).ToListAsync(cancellationToken);
        // Position of each id in date order. The chunk query below returns rows in no set order,
        // so they are re-sorted by this index to keep events in date order across batches.
        var order = ids.Select((id, i) => (id, i)).ToDictionary(x => x.Item1, x => x.Item2);

        foreach (var chunk in ids.Chunk(Batch))
        {
            var page = await db.Messages.AsNoTracking().Include(m => m.Links)
                .Where(m => chunk.Contains(m.Id)).ToListAsync(cancellationToken);
            // A message deleted after the id scan is simply missing from the page and yields no
            // event.
            var messages = page.OrderBy(m => order[m.Id]).ToList();
            foreach (var evt in await BuildAsync(source, messages, cancellationToken))
                yield return evt;
        }
    }

    private async Task<List<AutomationEvent>> BuildAsync(string source, List<MailMessage> messages,
        CancellationToken cancellationToken)
    {
        var ids = messages.Select(m => m.Id).ToList();
        var accountIds = messages.Select(m => m.AccountId).Distinct().ToList();
        var accounts = await db.Accounts.AsNoTracking().Where(a => accountIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Email, cancellationToken);
        var folderIds = messages.Select(m => m.ShownFolderId).Distinct().ToList();
        var folders = await db.Folders.AsNoTracking().Where(f => folderIds.Contains(f.Id))
            .ToDictionaryAsync(f => f.Id, cancellationToken);
        var colors = await db.MessageCategories.AsNoTracking().Where(l => ids.Contains(l.MessageId))
            .Join(db.Categories, l => l.CategoryId, c => c.Id, (l, c) => new { l.MessageId, c.Name })
            .ToListAsync(cancellationToken);
        var colorsByMessage = colors.ToLookup(x => x.MessageId, x => x.Name);
        // Parts with a content id are left out, so inline parts are not listed as attachments.
        var attachments = await db.Attachments.AsNoTracking()
            .Where(a => ids.Contains(a.MessageId) && a.ContentId == null)
            .Select(a => new { a.MessageId, a.FileName }).ToListAsync(cancellationToken);
        var attachmentsByMessage = attachments.ToLookup(x => x.MessageId, x => x.FileName);

        var groupCache = new Dictionary<Guid, string>();
        var events = new List<AutomationEvent>(messages.Count);
        foreach (var message in messages)
        {
            var links = message.Links.Where(l => !l.Excluded).ToList();

            // The customer group is looked up once per linked customer within a batch.
            string? group = null;
            // Only the first non-excluded customer link counts. A null group is cached too, so a
            // customer without a group is looked up only once.
            var customer = links.FirstOrDefault(l => l.Kind == "customer");
            if (customer is not null && !groupCache.TryGetValue(customer.TargetId, out group))
                groupCache[customer.TargetId] = group =
                    await customers.GetGroupNameAsync(customer.TargetId, cancellationToken);

            var folder = folders.GetValueOrDefault(message.ShownFolderId);
            var body = message.TextBody ?? "";
            // The body is cut to 4000 characters, so a 10000-character body keeps its first 4000.
            // An Inbox-kind folder named "Eingang" gives "Eingang INBOX". A lookup miss yields an
            // empty list, which gives "".
            var field = new Dictionary<string, string>
            {
                ["from"] = message.FromAddress,
                ["fromName"] = message.FromName ?? message.FromAddress,
                ["to"] = message.To,
                ["cc"] = message.Cc ?? "",
                ["subject"] = message.Subject,
                ["body"] = body.Length <= 4000 ? body : body.Substring(0, 4000),
                ["account"] = accounts.GetValueOrDefault(message.AccountId) ?? "",
                ["accountId"] = message.AccountId.ToString(),
                ["folder"] = folder is null ? "" : folder.Kind == MailFolderKind.Inbox ? $"{folder.Name} INBOX" : folder.Name,
                ["colors"] = string.Join(", ", colorsByMessage[message.Id]),
                ["attachments"] = string.Join(", ", attachmentsByMessage[message.Id]),
                ["customerGroup"] = group ?? "",
            };

            // The message itself is always the first link.
            var links2 = new List<AutomationLink> { new("mail.message", message.Id, message.Subject) };
            links2.AddRange(links.Select(l => new AutomationLink(l.Kind, l.TargetId, l.Title)));
            // The thread key is scoped by account, giving "mail:{accountId:N}:{ThreadKey}", or
            // null when there is no thread key.
            events.Add(new AutomationEvent(source, message.Date, field, links2,
                message.ThreadKey is { } tk ? $"mail:{message.AccountId:N}:{tk}" : null));
        }
        return events;
    }
}
