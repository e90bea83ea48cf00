/*
 * Turns a parsed MIME message into a MailMessage entity with trimmed and length-capped headers, a
 * plain-text body, search text, a thread key and stored attachments. It then links the message to
 * customers and sales documents and adds it to the database context. StoreAsync drives this flow.
 * ThreadAsync finds earlier messages of the same account by Message-ID. LinkAsync merges matches
 * from participant addresses, numbers in the subject and the links of the replied-to message.
 * Nothing here calls SaveChanges, but attachment bytes are written to the file store during the
 * call.
 */
using Microsoft.EntityFrameworkCore;
using MimeKit;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Server.Application;

/// Сборка сообщения из RFC MIME с логикой треда, вложений и привязки к объектам.
public sealed class MailStore(MailDbContext db, IFileStore files, ISalesCorrespondence correspondence, ICustomerLookup customers, TimeProvider clock)
{
    /// Сохраняет сообщение. Тред определяется по In-Reply-To и References.
    public async Task<MailMessage> StoreAsync(MailAccount account, MailFolder folder, long? uid, MimeMessage mime, bool outgoing, bool seen, bool flagged, CancellationToken cancellationToken)
    {
        // Prefers the text part; if only HTML exists, text is derived from it, and with neither
        // the body stays null.
        var body = mime.TextBody ?? (mime.HtmlBody is { } html ? MailText.FromHtml(html) : null);
        var from = mime.From.Mailboxes.FirstOrDefault();
        // An absent or unparsable Date comes back as DateTimeOffset.MinValue, so the store time is
        // used instead.
        var message = new MailMessage
        {
            AccountId = account.Id,
            FolderId = folder.Id,
            Uid = uid,
            MessageId = Clip(mime.MessageId, 1000),
            InReplyTo = Clip(mime.InReplyTo, 1000),
            Subject = Clip(mime.Subject, 2000) ?? "",
            FromAddress = Clip(from?.Address, 500) ?? "",
            FromName = Clip(((InternetAddress?)from)?.Name, 500),
            To = Clip(mime.To.ToString(), 20000) ?? "",
            Cc = Clip(mime.Cc.Count > 0 ? mime.Cc.ToString() : null, 20000),
            Date = mime.Date == DateTimeOffset.MinValue ? clock.GetUtcNow() : mime.Date.ToUniversalTime(),
            TextBody = body,
            HtmlBody = mime.HtmlBody,
            Snippet = MailText.Snippet(body),
            Seen = seen,
            Flagged = flagged,
            Outgoing = outgoing,
            StoredAt = clock.GetUtcNow(),
        };
        // Null parts such as FromName, Cc or body interpolate as empty strings.
        message.SearchText = MailText.Searchable($"{message.Subject} {message.FromName} {message.FromAddress} {message.To} {message.Cc} {body}");
        message.ThreadKey = await ThreadAsync(account.Id, mime, cancellationToken);

        // Вложения: настоящие (disposition attachment) и встроенные по Content-ID.
        foreach (var part in mime.BodyParts.OfType<MimePart>().Where(part => part.IsAttachment || (part.ContentId != null && part is not TextPart)))
        {
            // Parts with no content or decoding to zero bytes are skipped, so no empty file is
            // stored.
            if (part.Content == null)
            {
                continue;
            }
            using var buffer = new MemoryStream();
            await part.Content.DecodeToAsync(buffer, cancellationToken);
            if (buffer.Length == 0)
            {
                continue;
            }
            // The record keeps only the name returned by the store, not the bytes.
            var storedName = await files.SaveAsync(buffer.ToArray(), "bin", FileVisibility.Private, cancellationToken);
            message.Attachments.Add(new MailAttachment
            {
                MessageId = message.Id,
                FileName = Clip(part.FileName, 500) ?? "attachment",
                ContentType = Clip(part.ContentType.MimeType, 200) ?? "application/octet-stream",
                Size = buffer.Length,
                StoredName = storedName,
                ContentId = part.IsAttachment ? null : Clip(part.ContentId, 500),
            });
        }
        // Only parts without a Content-ID count, so a message carrying only inline images reports
        // no attachments.
        message.HasAttachments = message.Attachments.Any(a => a.ContentId == null);

        // LinkAsync can also run on an existing message, whose excluded and present links then
        // block duplicates.
        await LinkAsync(account, message, cancellationToken);
        db.Messages.Add(message);
        return message;
    }

    /// Привязка к объектам: по email клиентов, по номерам из темы и по исходному письму, с учётом исключённых привязок.
    public async Task LinkAsync(MailAccount account, MailMessage message, CancellationToken cancellationToken)
    {
        // Pairs marked excluded are never re-added by this pass.
        var excluded = message.Links.Where(l => l.Excluded).Select(l => new ValueTuple<string, Guid>(l.Kind, l.TargetId)).ToHashSet();
        var titles = new Dictionary<(string Kind, Guid Id), string>();

        // The account's own address is dropped, compared case-insensitively, so every message
        // would not link to the same party.
        var addresses = MailText.Addresses($"{message.FromAddress}, {message.To}, {message.Cc}").Where(a => !a.Equals(account.Email, StringComparison.OrdinalIgnoreCase)).ToList();
        var byEmail = await correspondence.CustomersByEmailAsync(addresses, cancellationToken);
        foreach (var id in byEmail.Values.SelectMany(v => v))
        {
            // An empty title is a placeholder, replaced later by the customer snapshot name when
            // one is found.
            titles[("customer", id)] = "";
        }

        foreach (var target in await correspondence.ByNumbersAsync(MailText.NumberCandidates(message.Subject), cancellationToken))
        {
            titles[(target.Kind, target.Id)] = target.Number;
            if (target.CustomerId is { } customerId)
            {
                // TryAdd keeps an entry already added from an email match.
                titles.TryAdd(("customer", customerId), "");
            }
        }

        // Письмо-ответ наследует привязку исходного сообщения.
        if (message.InReplyTo is { Length: > 0 } inReplyTo)
        {
            // Takes non-excluded links of any same-account message whose Message-ID equals
            // In-Reply-To; TryAdd below lets earlier sources win.
            var inherited = await db.Links.AsNoTracking()
                .Where(l => !l.Excluded && db.Messages.Any(m => m.Id == l.MessageId && m.AccountId == account.Id && m.MessageId == inReplyTo))
                .Select(l => new { l.Kind, l.TargetId, l.Title })
                .ToListAsync(cancellationToken);
            foreach (var link in inherited)
            {
                titles.TryAdd((link.Kind, link.TargetId), link.Title);
            }
        }

        // One batched lookup for all customer ids.
        var snapshots = await customers.GetAsync(titles.Keys.Where(k => k.Kind == "customer").Select(k => k.Id), cancellationToken);
        foreach (var ((kind, id), query) in titles)
        {
            // Skipping existing links keeps repeated calls from creating duplicates.
            if (excluded.Contains((kind, id)) || message.Links.Any(l => l.Kind == kind && l.TargetId == id))
            {
                continue;
            }
            message.Links.Add(new MailLink
            {
                MessageId = message.Id,
                Kind = kind,
                TargetId = id,
                Title = kind == "customer" ? snapshots.GetValueOrDefault(id)?.Name ?? query : query,
            });
        }
    }

    /// Ключ треда: ищем имеющийся тред по In-Reply-To и References, иначе заводим свой по корню.
    private async Task<string?> ThreadAsync(Guid accountId, MimeMessage mime, CancellationToken cancellationToken)
    {
        // Nearest ancestor first: References A B C with In-Reply-To C gives C, B, A after
        // Distinct.
        var parents = mime.References.Reverse().Prepend(mime.InReplyTo).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
        foreach (var parent in parents)
        {
            // One query per candidate; the first non-empty key wins.
            var key = await db.Messages.AsNoTracking().Where(m => m.AccountId == accountId && m.MessageId == parent).Select(m => m.ThreadKey).FirstOrDefaultAsync(cancellationToken);
            if (key is { Length: > 0 })
            {
                return key;
            }
        }
        // With no stored parent, the oldest reference is used, so replies citing the same root
        // share a key. A message with no references uses its own ID, and the result is null if all
        // are empty.
        return Clip(mime.References.FirstOrDefault() ?? mime.InReplyTo ?? mime.MessageId, 1000);
    }

    /// <summary>
    /// Null or whitespace gives null; otherwise trims and truncates, so "  abc " with max 2 gives
    /// "ab".
    /// </summary>
    private static string? Clip(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : (value = value.Trim()).Length > max ? value[..max] : value;
}
