/*
 * Serves the mail client's reads and edits of stored mail: folder lists with counts, paged and
 * searched message lists, single messages with inline images, flags, bulk moves and categories,
 * links to business records, attachments, drafts and a compose template for a sales document.
 * Nearly every public path first resolves the caller's account rights through the account service,
 * either as a list of readable accounts or as a check on one message's account, and only then
 * queries the database context. Changes that must reach the mail server are only marked here
 * (FlagsChanged, TargetFolderId) and left for a later sync. Bulk moves and newly added categories
 * raise automation events after the changes are saved.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Server.Application;

public sealed partial class MailboxService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON; SaveDraftAsync writes the draft's Prints
    /// and Links with these options and Map reads them back, so both must keep using this same
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly MailDbContext db;
    private readonly MailAccountService accounts;
    private readonly MailLinks links;
    private readonly IFileStore files;
    private readonly IUserDirectory directory;
    private readonly ICustomerLookup customers;
    private readonly ISalesDocumentReader documents;
    private readonly TimeProvider clock;
    private readonly MailAutomationEvents automation;
    /// <summary>
    /// Optional; when no renderer is registered, DocumentTemplateAsync skips the confirmation check
    /// and offers the statement print instead.
    /// </summary>
    private readonly IPrintRenderer? prints;

    public MailboxService(
        MailDbContext db,
        MailAccountService accounts,
        MailLinks links,
        IFileStore files,
        IUserDirectory directory,
        ICustomerLookup customers,
        ISalesDocumentReader documents,
        TimeProvider clock,
        MailAutomationEvents automation,
        IPrintRenderer? prints = null)
    {
        this.db = db;
        this.accounts = accounts;
        this.links = links;
        this.files = files;
        this.directory = directory;
        this.customers = customers;
        this.documents = documents;
        this.clock = clock;
        this.automation = automation;
        this.prints = prints;
    }

    // Skrzynki z licznikami nieprzeczytanych.
    public async Task<IReadOnlyList<MailFolderDto>> FoldersAsync(Guid accountId, MailSender user, CancellationToken cancellationToken)
    {
        // Access is checked before any folder or message is read; messages are grouped by
        // TargetFolderId ?? FolderId so a message awaiting a server move is already counted in its
        // destination folder.
        await accounts.RequireAsync(accountId, user.UserId, user.Manager, cancellationToken);
        var folders = await db.Folders.AsNoTracking().Where(f => f.AccountId == accountId).ToListAsync(cancellationToken);
        var counts = await db.Messages.AsNoTracking()
            .Where(m => m.AccountId == accountId && !m.DeletedOnServer)
            .GroupBy(m => m.TargetFolderId ?? m.FolderId)
            .Select(g => new { g.Key, Total = g.Count(), Unread = g.Count(m => !m.Seen) })
            .ToDictionaryAsync(x => x.Key, cancellationToken);

        // Inbox sorts first, Trash last and all other kinds in between, then by kind value and
        // path; a folder with no group in counts gets 0 total and 0 unread.
        return folders
            .OrderBy(f => f.Kind == MailFolderKind.Inbox ? 0 : f.Kind == MailFolderKind.Trash ? 2 : 1)
            .ThenBy(f => f.Kind)
            .ThenBy(f => f.Path, StringComparer.CurrentCulture)
            .Select(f => new MailFolderDto(f.Id, f.AccountId, f.Name, f.Path, f.Kind,
                counts.GetValueOrDefault(f.Id)?.Total ?? 0,
                counts.GetValueOrDefault(f.Id)?.Unread ?? 0))
            .ToList();
    }

    /// <summary>
    /// Builds one query over every account the user may read, narrows it by each optional filter,
    /// counts the full match and then loads one page of summaries.
    /// </summary>
    public async Task<MailPage> MessagesAsync(MailMessageQuery query, MailSender user, CancellationToken cancellationToken)
    {
        var readable = await ReadableAsync(user, cancellationToken);
        var messages = db.Messages.AsNoTracking().Where(m => readable.Contains(m.AccountId) && !m.DeletedOnServer);
        if (query.AccountId != null) messages = messages.Where(m => m.AccountId == query.AccountId.Value);
        if (query.FolderId != null) messages = messages.Where(m => (m.TargetFolderId ?? m.FolderId) == query.FolderId.Value);
        if (query.UnreadOnly) messages = messages.Where(m => !m.Seen);
        if (query.FlaggedOnly) messages = messages.Where(m => m.Flagged);
        if (query.CategoryId != null)
            messages = messages.Where(m => db.MessageCategories.Any(l => l.MessageId == m.Id && l.CategoryId == query.CategoryId.Value));

        // At most eight search terms are used, and each one adds its own Like filter, so a message
        // must contain every term in SearchText.
        foreach (var term in MailText.Searchable(query.Search).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8))
        {
            // The backslash is doubled first so the escapes added for % and _ are not escaped
            // again; for example the term a_b becomes the pattern %a\_b%.
            var pattern = $"%{term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
            messages = messages.Where(m => EF.Functions.Like(m.SearchText, pattern));
        }

        // The total is counted before paging, so it reflects all matches rather than the returned
        // page.
        var total = await messages.CountAsync(cancellationToken);
        // A negative Skip becomes 0 and Take is held to 1..200, so Take 0 returns one row and Take
        // 1000 returns 200; Links are included because SummariesAsync reads them.
        var page = await messages.Include(m => m.Links)
            .OrderByDescending(m => m.Date)
            .Skip(Math.Max(0, query.Skip)).Take(Math.Clamp(query.Take, 1, 200))
            .ToListAsync(cancellationToken);
        return new MailPage(await SummariesAsync(page, cancellationToken), total);
    }

    // Historia poczty powiązanej z daną rzeczą.
    public async Task<IReadOnlyList<MailMessageSummaryDto>> LinkedAsync(string kind, Guid targetId, MailSender user, CancellationToken cancellationToken)
    {
        // Only links not marked Excluded count, so a link removed through UnlinkAsync drops the
        // message from this history; at most the newest 200 messages are returned.
        var readable = await ReadableAsync(user, cancellationToken);
        var messages = await db.Messages.AsNoTracking()
            .Where(m => readable.Contains(m.AccountId) && m.Links.Any(l => l.Kind == kind && l.TargetId == targetId && !l.Excluded))
            .OrderByDescending(m => m.Date).Take(200)
            .Include(m => m.Links)
            .ToListAsync(cancellationToken);
        return await SummariesAsync(messages, cancellationToken);
    }

    public async Task<MailMessageDto> GetAsync(Guid id, bool showImages, MailSender user, CancellationToken cancellationToken)
    {
        // The message comes back tracked, so setting Seen below is saved by the following
        // SaveChangesAsync.
        var message = await ReadableMessageAsync(id, user, cancellationToken);
        // Opening a message reads it (the mailbox lowers its unread counter without a reload); the next sync pushes the flag.
        if (!message.Seen) { message.Seen = true; message.FlagsChanged = true; await db.SaveChangesAsync(cancellationToken); }
        var assignee = message.AssignedUserId == null ? null
            : (await directory.GetUsersAsync(cancellationToken)).FirstOrDefault(u => u.Id == message.AssignedUserId)?.DisplayName;
        // Holds category ids, not names; they are passed on as CategoryIds.
        var categoryNames = await db.MessageCategories.AsNoTracking()
            .Where(l => l.MessageId == id).Select(l => l.CategoryId).ToListAsync(cancellationToken);
        var stored = await db.Attachments.AsNoTracking().Where(a => a.MessageId == id).ToListAsync(cancellationToken);
        var attachments = stored.Where(a => a.ContentId == null).ToList();
        var images = stored
            .Where(a => a.ContentId != null && a.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && a.Size <= 2_000_000)
            .ToList();

        // Widoczność obrazów inline. Domyślnie, to sygnał śledzący (pixel na wyciągnięcie) — w komunikatach „od nas” bezpieczne i potrzebne (graficzna stopka).
        var body = message.HtmlBody;
        var blocked = new List<MailAttachment>();
        // With images hidden, an inline image counts as blocked only when its cid: reference
        // occurs in the HTML body, compared case-insensitively; with showImages set nothing is
        // blocked and the body is left as stored.
        if (!showImages && body != null)
        {
            foreach (var image in images)
            {
                var source = "cid:" + image.ContentId;
                if (body.Contains(source, StringComparison.OrdinalIgnoreCase)) blocked.Add(image);
            }

            // For outgoing messages the referenced images are embedded as base64 data URIs
            // instead, and the blocked list is emptied so the client is not told that images were
            // held back.
            if (message.Outgoing)
            {
                // Keyed by StoredName, so parts that share one stored file are read and encoded
                // only once.
                var cache = new Dictionary<string, string>();
                foreach (var image in blocked.ToList())
                {
                    var source = "cid:" + image.ContentId;
                    if (!cache.TryGetValue(image.StoredName, out var data))
                    {
                        await using var stream = await files.OpenAsync(image.StoredName, cancellationToken: cancellationToken);
                        // A stored file that cannot be opened is skipped, leaving its cid:
                        // reference in the body unchanged.
                        if (stream == null) continue;
                        // The buffer is presized from the recorded Size, which the 2,000,000-byte
                        // filter keeps within int range.
                        using var buffer = new MemoryStream((int)image.Size);
                        await stream.CopyToAsync(buffer, cancellationToken);
                        data = $"data:{image.ContentType};base64,{Convert.ToBase64String(buffer.ToArray())}";
                        cache[image.StoredName] = data;
                    }

                    body = body.Replace(source, data);
                }

                blocked.Clear();
            }
        }

        // SingleAsync requires the message's account to exist; the address is only used for
        // display in the DTO.
        var accountEmail = await db.Accounts.AsNoTracking().Where(a => a.Id == message.AccountId).Select(a => a.Email).SingleAsync(cancellationToken);
        await db.Entry(message).Collection(m => m.Links).LoadAsync(cancellationToken);
        // MailText.Sanitize runs after the data URIs are inserted, and the blocked flag is true
        // only when at least one referenced image was withheld.
        return new MailMessageDto(message.Id, message.AccountId, message.ShownFolderId, accountEmail,
            message.Subject, message.FromName, message.FromAddress, message.To, message.Cc,
            message.Date, message.MessageId, message.TextBody, MailText.Sanitize(body), blocked.Count > 0,
            message.Seen, message.Flagged, message.Outgoing, message.AssignedUserId,
            attachments.Select(a => new MailAttachmentDto(a.Id, a.FileName, a.ContentType, a.Size)).ToList(),
            message.Links.Where(l => !l.Excluded).Select(l => new MailLinkDto(l.Kind, l.TargetId, l.Title, l.Manual)).ToList())
            { CategoryIds = categoryNames };
    }

    // Przeczytanie i flaga czekają (FlagsChanged) na przesłanie do serwera przy następnej synchronizacji.
    public async Task UpdateFlagsAsync(Guid id, UpdateMailFlagsRequest request, MailSender user, CancellationToken cancellationToken)
    {
        // Each nullable field in the request is applied only when set, so a request can change the
        // flags, the assignment or both.
        var message = await ReadableMessageAsync(id, user, cancellationToken);
        if (request.Seen != null) message.Seen = request.Seen.Value;
        if (request.Flagged != null) message.Flagged = request.Flagged.Value;
        // The |= keeps a flag change that is still waiting for sync; a request that only reassigns
        // leaves FlagsChanged as it was.
        message.FlagsChanged |= request.Seen != null || request.Flagged != null;
        if (request.AssignedUserId != null || request.Unassign)
        {
            // Null leaves the assignment untouched, while Unassign clears it.
            message.AssignedUserId = request.Unassign ? null : request.AssignedUserId;
            // Przypisanie uwalnia właściciela z ewentualnego oczekiwania na odpowiedź.
            if (!message.Outgoing) message.WaitingForReply = false;
        }

        // Assignment is stored locally only and does not mark anything for the server.
        await db.SaveChangesAsync(cancellationToken);
    }

    // Grupowe przeniesienie, zmiana stanu i kolor — jedno zgłoszenie zamiast wielu rund.
    public async Task<MailBulkResult> BulkAsync(MailBulkRequest request, MailSender user, CancellationToken cancellationToken)
    {
        // Duplicate ids are removed before the 1..500 limit is checked, so 600 ids containing 100
        // repeats pass as 500.
        var ids = request.Ids.Distinct().ToList();
        if (ids.Count == 0) throw new DomainException("mail_bulk_empty");
        if (ids.Count > 500) throw new DomainException("mail_bulk_too_many", 500);
        if (request.Action == MailBulkAction.Assign && request.AssignedUserId == null)
            throw new DomainException("mail_bulk_no_assignee");
        if (request.Action == MailBulkAction.Move && request.TargetFolderId == null)
            throw new DomainException("mail_bulk_no_folder");

        // The messages are loaded tracked, so the changes made by the action branches are saved by
        // the context.
        var messages = await db.Messages.Where(m => ids.Contains(m.Id)).ToListAsync(cancellationToken);
        // The "is var" pattern always matches; FirstOrDefault yields Guid.Empty when every id was
        // found, and otherwise the first missing id is reported.
        if (ids.Except(messages.Select(m => m.Id)).FirstOrDefault() is var missing && missing != Guid.Empty)
            throw new NotFoundException(nameof(MailMessage), missing);
        // Rights are checked once for each distinct account, and all checks run before any message
        // is changed.
        foreach (var accountId in messages.Select(m => m.AccountId).Distinct())
            await accounts.RequireAsync(accountId, user.UserId, user.Manager, cancellationToken);

        // Events are raised only after MoveAsync has saved, one per message, including messages
        // already in the target folder.
        if (request.Action is MailBulkAction.Move)
        {
            var (count, moved) = await MoveAsync(messages, request, cancellationToken);
            foreach (var id in moved)
                await automation.RaiseAsync("mail.moved", id, cancellationToken);
            return new MailBulkResult(count);
        }

        if (request.Action is MailBulkAction.AddCategory or MailBulkAction.RemoveCategory or MailBulkAction.ClearCategories)
        {
            // Only messages that newly received a category are passed to automation, and the
            // "color" value is the category's name.
            var (count, colored, color) = await CategoriesAsync(ids, request, cancellationToken);
            // Kolor bywa etapem obiegu; automatyzacja po zdarzeniu „mail.colored” (np. etap, który wymaga załącznika).
            foreach (var id in colored)
                await automation.RaiseAsync("mail.colored", id, cancellationToken, new Dictionary<string, string> { ["color"] = color });
            return new MailBulkResult(count);
        }

        // The result counts the messages for which Apply returns true; the save happens
        // afterwards, in one call for the whole batch.
        var changed = messages.Count(message => Apply(message, request));
        await db.SaveChangesAsync(cancellationToken);
        return new MailBulkResult(changed);
    }

    /// <summary>
    /// Validates the target before touching anything: the folder must exist and share the account
    /// of every message, so a batch spread over several accounts is always rejected.
    /// </summary>
    internal async Task<(int Count, List<Guid> Ids)> MoveAsync(List<MailMessage> messages, MailBulkRequest request, CancellationToken cancellationToken)
    {
        var target = await db.Folders.SingleOrDefaultAsync(f => f.Id == request.TargetFolderId, cancellationToken)
                    ?? throw new DomainException("mail_bulk_no_folder");
        if (messages.Any(m => m.AccountId != target.AccountId)) throw new DomainException("mail_folder_other_account");

        foreach (var message in messages)
        {
            MoveTo(message, target.Id);
        }

        await db.SaveChangesAsync(cancellationToken);
        // The count is every message in the batch, whether or not its folder actually changed.
        return (messages.Count, messages.Select(m => m.Id).ToList());
    }

    /// <summary>
    /// A message on the server waits in TargetFolderId for the next sync to move it there (listings
    /// show it there already, as they use TargetFolderId ?? FolderId); one with no Uid yet takes its
    /// folder directly.
    /// </summary>
    internal static void MoveTo(MailMessage message, Guid folderId)
    {
        // For example, a synced message in folder A moved to B gets TargetFolderId B; moved back
        // to A, the pending move is cleared to null instead of pointing at A.
        if (message.Uid == null) (message.FolderId, message.TargetFolderId) = (folderId, null);
        else message.TargetFolderId = folderId == message.FolderId ? null : folderId;
    }

    /// <summary>
    /// The local links list shadows the MailLinks field here; it holds every category link of the
    /// selected messages.
    /// </summary>
    internal async Task<(int Count, List<Guid> Ids, string Color)> CategoriesAsync(List<Guid> ids, MailBulkRequest request, CancellationToken cancellationToken)
    {
        var links = await db.MessageCategories.Where(l => ids.Contains(l.MessageId)).ToListAsync(cancellationToken);
        // Clearing needs no category and reports how many distinct messages had at least one
        // category; it marks no message as colored.
        if (request.Action == MailBulkAction.ClearCategories)
        {
            db.MessageCategories.RemoveRange(links);
            await db.SaveChangesAsync(cancellationToken);
            return (links.Select(l => l.MessageId).Distinct().Count(), [], "");
        }

        // AddCategory and RemoveCategory both require a known category, but only adding rejects an
        // inactive one, so an inactive category can still be removed.
        var category = await db.Categories.AsNoTracking().SingleOrDefaultAsync(c => c.Id == request.CategoryId, cancellationToken)
                    ?? throw new DomainException("mail_category_unknown");
        var colored = new List<Guid>();
        int changed;
        if (request.Action == MailBulkAction.AddCategory)
        {
            if (!category.IsActive) throw new DomainException("mail_category_inactive", category.Name);
            // Only messages without this category get a new link; for ids 1, 2 and 3 where 2
            // already has it, links are added for 1 and 3 and changed is 2.
            var missing = ids.Where(id => !links.Any(l => l.MessageId == id && l.CategoryId == category.Id)).ToList();
            db.MessageCategories.AddRange(missing.Select(id => new MailMessageCategory { MessageId = id, CategoryId = category.Id }));
            changed = missing.Count;
            colored = missing;
        }
        else
        {
            // Removal counts links deleted, so messages that never had the category add nothing to
            // the count.
            var removal = links.Where(l => l.CategoryId == category.Id).ToList();
            db.MessageCategories.RemoveRange(removal);
            changed = removal.Count;
        }

        await db.SaveChangesAsync(cancellationToken);
        return (changed, colored, category.Name);
    }

    public async Task LinkAsync(Guid id, MailLinkRequest request, MailSender user, CancellationToken cancellationToken)
    {
        // Access is checked first; the message's Links collection is loaded so the MailLinks
        // helper works on the links already stored for it, and the new link is marked manual.
        var message = await ReadableMessageAsync(id, user, cancellationToken);
        await db.Entry(message).Collection(m => m.Links).LoadAsync(cancellationToken);
        await links.AddAsync(message, request.Kind, request.TargetId, manual: true, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    // Zdjęcie linku oznacza „nie dotyczy” (Excluded), żeby dopasowanie nie przywróciło skojarzenia.
    public async Task UnlinkAsync(Guid id, string kind, Guid targetId, MailSender user, CancellationToken cancellationToken)
    {
        // The result is discarded and the call serves only as the access check; a link that does
        // not exist is ignored without error.
        await ReadableMessageAsync(id, user, cancellationToken);
        var link = await db.Links.SingleOrDefaultAsync(l => l.MessageId == id && l.Kind == kind && l.TargetId == targetId, cancellationToken);
        if (link == null) return;
        // Clearing Manual with Excluded keeps the record as an explicit exclusion rather than a
        // user-added link.
        link.Excluded = true;
        link.Manual = false;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<(Stream Content, string FileName, string ContentType)> AttachmentAsync(Guid id, MailSender user, CancellationToken cancellationToken)
    {
        // A missing attachment record and a missing stored file both surface as NotFound for the
        // attachment id; access is checked through the owning message, and the caller receives the
        // open stream.
        var attachment = await db.Attachments.AsNoTracking().SingleOrDefaultAsync(a => a.Id == id, cancellationToken)
                         ?? throw new NotFoundException(nameof(MailAttachment), id);
        await ReadableMessageAsync(attachment.MessageId, user, cancellationToken);
        var stream = await files.OpenAsync(attachment.StoredName, cancellationToken: cancellationToken)
                     ?? throw new NotFoundException(nameof(MailAttachment), id);
        return (stream, attachment.FileName, attachment.ContentType);
    }

    // Załącznik przesłany do edytora jako base64 w JSON.
    public async Task<MailUploadedFile> UploadAsync(UploadMailFileRequest request, CancellationToken cancellationToken)
    {
        byte[] content;
        // Invalid base64 is turned into a domain error instead of leaking FormatException.
        try { content = Convert.FromBase64String(request.ContentBase64); }
        catch (FormatException) { throw new DomainException("mail_attachment_invalid"); }
        // Empty content and content over 25 MiB (26,214,400 bytes) are rejected with the same
        // error code.
        if (content.Length == 0 || content.Length > 25 * 1024 * 1024) throw new DomainException("mail_attachment_too_big", 25);

        var stored = await files.SaveAsync(content, "bin", cancellationToken: cancellationToken);
        // The name keeps only its last path segment, so dir/a.pdf becomes a.pdf, and a blank name
        // becomes "plik"; a missing content type falls back to application/octet-stream.
        return new MailUploadedFile(
            stored,
            Path.GetFileName((request.FileName ?? "").Trim()) is var name && name.Length > 0 ? name : "plik",
            string.IsNullOrWhiteSpace(request.ContentType) ? "application/octet-stream" : request.ContentType,
            content.LongLength);
    }

    // Adresaci do przypisania: właściciel skrzynki osobistej albo użytkownicy i członkowie grup z dostępem do skrzynki wspólnej.
    public async Task<IReadOnlyList<(Guid Id, string Name)>> AssigneesAsync(Guid accountId, MailSender user, CancellationToken cancellationToken)
    {
        await accounts.RequireAsync(accountId, user.UserId, user.Manager, cancellationToken);
        var ids = await ReadersAsync(accountId, cancellationToken);

        // Only active directory users in the reader set are offered, sorted by display name in the
        // current culture, ignoring case.
        return (await directory.GetUsersAsync(cancellationToken)).Where(u => u.Active && ids.Contains(u.Id))
            .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => (u.Id, u.DisplayName)).ToList();
    }

    internal async Task<HashSet<Guid>> ReadersAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // SingleAsync requires the account to exist; Access entries are included because shared
        // accounts grant rights through them.
        var account = await db.Accounts.AsNoTracking().Include(a => a.Access).SingleAsync(a => a.Id == accountId, cancellationToken);
        // A personal account's only reader is its owner, or no one when it has no owner.
        if (account.Kind == MailAccountKind.Personal)
            return account.OwnerUserId is Guid owner ? [owner] : [];

        // Direct user grants and the members of every granted group are merged into one set, so a
        // user reachable both ways appears once.
        var ids = account.Access.Where(a => a.UserId != null).Select(a => a.UserId!.Value).ToHashSet();
        foreach (var group in account.Access.Where(a => a.GroupId != null))
            ids.UnionWith(await directory.GetMembersAsync(group.GroupId!.Value, cancellationToken));
        return ids;
    }

    public async Task<IReadOnlyList<MailDraftDto>> DraftsAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Drafts are scoped to their owner, newest update first.
        return (await db.Drafts.AsNoTracking().Where(d => d.UserId == userId).OrderByDescending(d => d.UpdatedAt).ToListAsync(cancellationToken))
            .Select(Map).ToList();
    }

    public async Task<MailDraftDto> DraftAsync(Guid id, Guid userId, CancellationToken cancellationToken)
    {
        // Filtering by both id and userId makes another user's draft look the same as a missing
        // one.
        var draft = await db.Drafts.AsNoTracking().SingleOrDefaultAsync(d => d.Id == id && d.UserId == userId, cancellationToken)
                    ?? throw new NotFoundException(nameof(MailDraft), id);
        return Map(draft);
    }

    public async Task<Guid> SaveDraftAsync(Guid? id, SendMailRequest request, Guid userId, CancellationToken cancellationToken)
    {
        // An existing draft must belong to the caller; without an id a new tracked draft is added
        // and its Id is available after the save.
        var draft = id != null
            ? await db.Drafts.SingleOrDefaultAsync(d => d.Id == id && d.UserId == userId, cancellationToken) ?? throw new NotFoundException(nameof(MailDraft), id.Value)
            : db.Drafts.Add(new MailDraft { UserId = userId }).Entity;

        // Guid.Empty means no account chosen and is stored as null; To and Body default to empty
        // strings, while Cc and Subject keep nulls.
        draft.AccountId = request.AccountId == Guid.Empty ? null : request.AccountId;
        draft.To = request.To ?? "";
        draft.Cc = request.Cc;
        draft.Subject = request.Subject;
        draft.Body = request.Body ?? "";
        draft.ReplyToMessageId = request.ReplyToMessageId;
        draft.Prints = JsonSerializer.Serialize(request.Prints, Json);
        draft.Links = JsonSerializer.Serialize(request.Links, Json);
        draft.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
        return draft.Id;
    }

    public Task DeleteDraftAsync(Guid id, Guid userId, CancellationToken cancellationToken) =>
        db.Drafts.Where(d => d.Id == id && d.UserId == userId).ExecuteDeleteAsync(cancellationToken);

    // Szkielet wiadomości z dokumentem sprzedaży: adres klienta, tytuł, treść, wydruki i powiązania.
    public async Task<MailComposeTemplate> DocumentTemplateAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // A missing document is NotFound; a document without a customer gets no contact, which
        // leaves the recipient empty.
        var document = await documents.GetAsync(documentId, cancellationToken) ?? throw new NotFoundException("SalesDocument", documentId);
        var contact = document.CustomerId is { } customer ? await customers.GetContactAsync(customer, cancellationToken) : null;
        var title = document.Type switch
        {
            SalesDocumentType.Receipt => "Paragon",
            SalesDocumentType.Correction or SalesDocumentType.AdvanceCorrection => "Faktura korygująca",
            SalesDocumentType.AdvanceInvoice => "Faktura zaliczkowa",
            _ => "Faktura"
        };

        // Slashes in the number are replaced for file names, so FV/12/3 becomes FV_12_3.
        var file = document.Number.Replace('/', '_');
        var withPrint = prints != null && await CanPrintAsync(prints, "ksef.confirmation", document.Id, cancellationToken);
        // Documents with an ArchiveSource get no prints; others get the confirmation PDF when its
        // check passes, and otherwise the sales statement.
        var printed = document.ArchiveSource == null
            ? (withPrint
                ? [new MailPrintAttachment("ksef.confirmation", document.Id, $"{file}.pdf")]
                : new List<MailPrintAttachment> { new("sales.statement", document.Id, $"Zestawienie_{file}.pdf") })
            : new List<MailPrintAttachment>();

        // The draft is always linked to the sales document, and to the customer when there is one.
        var linked = new List<MailLinkRequest> { new() { Kind = "sales.document", TargetId = document.Id } };
        if (document.CustomerId is { } customerId) linked.Add(new MailLinkRequest { Kind = "customer", TargetId = customerId });

        // DocumentsEmail is preferred over the general Email; the gross total uses N2 formatting
        // in the current culture.
        return new MailComposeTemplate(contact?.DocumentsEmail ?? contact?.Email ?? "", $"{title} {document.Number}",
            $"Dzień dobry,\n\nw załączniku przesyłamy dokument {document.Number} na kwotę {document.GrossTotal:N2} zł.\n\nPozdrawiamy",
            printed, linked);
    }

    // Wydruk jest dołączany tylko wtedy, gdy jego sprawdzenie nie zgłasza problemu.
    private static async Task<bool> CanPrintAsync(IPrintRenderer prints, string definition, Guid id, CancellationToken cancellationToken)
    {
        // A null result from CheckAsync means no problem; a DomainException counts as not
        // printable, while other exceptions propagate to the caller.
        try { return await prints.CheckAsync(definition, id, cancellationToken) == null; }
        catch (DomainException) { return false; }
    }

    /// <summary>
    /// Keeps only the account ids whose rights grant Read; the list feeds the Contains filters in
    /// MessagesAsync and LinkedAsync.
    /// </summary>
    private async Task<List<Guid>> ReadableAsync(MailSender user, CancellationToken cancellationToken) =>
        (await accounts.RightsAsync(user.UserId, user.Manager, cancellationToken)).Where(r => r.Value.Read).Select(r => r.Key).ToList();

    private async Task<MailMessage> ReadableMessageAsync(Guid id, MailSender user, CancellationToken cancellationToken)
    {
        // The message is loaded tracked on purpose, so callers can modify it and save; its
        // account's rights are checked before it is returned.
        var message = await db.Messages.SingleOrDefaultAsync(m => m.Id == id, cancellationToken)
                      ?? throw new NotFoundException(nameof(MailMessage), id);
        await accounts.RequireAsync(message.AccountId, user.UserId, user.Manager, cancellationToken);
        return message;
    }

    private async Task<IReadOnlyList<MailMessageSummaryDto>> SummariesAsync(IReadOnlyList<MailMessage> messages, CancellationToken cancellationToken)
    {
        // The user directory is queried only when some message has an assignee; an assignee not
        // found there gets a null name.
        var assignees = messages.Where(m => m.AssignedUserId != null).Select(m => m.AssignedUserId!.Value).ToHashSet();
        var names = assignees.Count == 0
            ? new Dictionary<Guid, string>()
            : (await directory.GetUsersAsync(cancellationToken)).Where(u => assignees.Contains(u.Id)).ToDictionary(u => u.Id, u => u.DisplayName);
        var ids = messages.Select(m => m.Id).ToList();
        // Categories for the whole page come from one query and are then matched to each message
        // in memory.
        var categories = await db.MessageCategories.AsNoTracking()
            .Where(l => ids.Contains(l.MessageId)).ToListAsync(cancellationToken);

        // Callers must have loaded each message's Links, as MessagesAsync and LinkedAsync do with
        // Include; excluded links are left out.
        return messages.Select(m => new MailMessageSummaryDto(m.Id, m.AccountId, m.ShownFolderId, m.Subject, m.FromName, m.FromAddress,
                m.To, m.Date, m.Snippet, m.Seen, m.Flagged, m.HasAttachments, m.Outgoing, m.AssignedUserId,
                m.AssignedUserId != null ? names.GetValueOrDefault(m.AssignedUserId.Value) : null,
                m.Links.Where(l => !l.Excluded).Select(l => new MailLinkDto(l.Kind, l.TargetId, l.Title, l.Manual)).ToList())
            { CategoryIds = categories.Where(l => l.MessageId == m.Id).Select(l => l.CategoryId).ToList() })
            .ToList();
    }

    /// <summary>
    /// JSON that deserializes to null yields empty lists, so a draft saved with no prints or links
    /// maps to empty collections.
    /// </summary>
    private static MailDraftDto Map(MailDraft d) => new(d.Id, d.AccountId, d.To, d.Cc, d.Subject, d.Body, d.ReplyToMessageId,
        JsonSerializer.Deserialize<List<MailPrintAttachment>>(d.Prints, Json) ?? [],
        JsonSerializer.Deserialize<List<MailLinkRequest>>(d.Links, Json) ?? [], d.UpdatedAt);
}
