using System.Security.Claims;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Utils;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using MailFolder = PrileNix.Mail.Server.Infrastructure.MailFolder;

namespace PrileNix.Mail.Server.Application;

// Outbound flow: attachments and prints from the registry, threading
// headers, a copy into the Sent folder on the server, and the local copy stored in one unit of work.
public sealed class MailSendService(
    MailDbContext db,
    MailAccountService accounts,
    MailStore store,
    MailLinks links,
    IFileStore files,
    IPrintRenderer prints,
    IUnitOfWork unitOfWork,
    ILogger<MailSendService> logger,
    IEnumerable<EmailTemplateRegistration>? templates = null,
    ICurrentDatabase? database = null)
{
    private readonly IEnumerable<EmailTemplateRegistration>? templates = templates;
    private readonly ICurrentDatabase? database = database;

    // Prints attachable from the composer, keyed by print definition, with the permission each needs.
    public static readonly IReadOnlyDictionary<string, string> Printable = new Dictionary<string, string>
    {
        ["ksef.confirmation"] = "sales.orders.view",
        ["sales.statement"] = "sales.orders.view",
        ["sales.order"] = "sales.orders.view",
    };

    public async Task<Guid> SendAsync(
        SendMailRequest request, MailSender sender, CancellationToken cancellationToken)
    {
        if (!(await accounts.RequireAsync(request.AccountId, sender.UserId, sender.Manager, cancellationToken)).Send)
            throw new ForbiddenException();
        var account = await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == request.AccountId, cancellationToken);

        if (string.IsNullOrWhiteSpace(account.SmtpHost))
            throw new DomainException("mail_account_cannot_send");

        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(account.DisplayName ?? account.Name, account.Email));
        mime.To.AddRange(MailText.ParseList(request.To));
        mime.Cc.AddRange(MailText.ParseList(request.Cc));
        mime.Bcc.AddRange(MailText.ParseList(request.Bcc));
        if (mime.To.Count + mime.Cc.Count + mime.Bcc.Count == 0)
            throw new DomainException("mail_no_recipient");
        mime.Subject = (request.Subject ?? "").Trim();

        // Threading: the original's message-id goes to In-Reply-To and the root
        // of the chain (one of the References) so the recipient client groups the thread.
        if (request.ReplyToMessageId is { } replyTo)
        {
            var original = await db.Messages.AsNoTracking().SingleOrDefaultAsync(m => m.Id == replyTo, cancellationToken)
                ?? throw new NotFoundException(nameof(MailMessage), replyTo);
            await accounts.RequireAsync(original.AccountId, sender.UserId, sender.Manager, cancellationToken);
            if (original.MessageId is { } originRef)
            {
                mime.InReplyTo = originRef;
                if (original.ThreadKey is { } root && root != originRef) mime.References.Add(root);
                mime.References.Add(originRef);
            }
        }

        // Signatures: the entered text, then the sender's personal signature,
        // then the account signature of a personal account.
        var body = new BodyBuilder();
        var text = await WithSignaturesAsync(request.Body ?? "", account, sender.UserId, cancellationToken);
        body.TextBody = text;
        body.HtmlBody = MailText.ToHtml(text);

        foreach (var file in request.Files)
        {
            await using var stream = await files.OpenAsync(file.StoredName, FileVisibility.Private, cancellationToken)
                ?? throw new DomainException("mail_attachment_missing", file.FileName);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            body.Attachments.Add(file.FileName, memory.ToArray(), ContentType.Parse(
                string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType));
        }

        // Forwarding: the other person's attachments travel as they were
        // received, not through the uploaded-file staging area. The sender must be able to see the
        // message they forward — its account, like any read — or this would hand out any
        // attachment in the system by id alone.
        foreach (var attachmentId in request.ForwardAttachmentIds.Distinct())
        {
            var attachment = await db.Attachments.AsNoTracking()
                .SingleOrDefaultAsync(a => a.Id == attachmentId, cancellationToken)
                ?? throw new NotFoundException(nameof(MailAttachment), attachmentId);
            var owner = await db.Messages.AsNoTracking().Where(m => m.Id == attachment.MessageId)
                .Select(m => m.AccountId).SingleAsync(cancellationToken);
            await accounts.RequireAsync(owner, sender.UserId, sender.Manager, cancellationToken);
            await using var stream = await files.OpenAsync(attachment.StoredName, FileVisibility.Private, cancellationToken)
                ?? throw new DomainException("mail_attachment_missing", attachment.FileName);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            body.Attachments.Add(attachment.FileName, memory.ToArray(), ContentType.Parse(attachment.ContentType));
        }

        foreach (var print in request.Prints)
        {
            var permission = Printable.GetValueOrDefault(print.PrintDefinition)
                ?? templates?.FirstOrDefault(t => t.PrintDefinition == print.PrintDefinition)?.Permission;
            if (permission is null || !sender.Principal.HasClaim("permission", permission))
                throw new ForbiddenException();
            var rendered = await prints.RenderAsync(print.PrintDefinition, print.RecordId, null, cancellationToken);
            body.Attachments.Add(string.IsNullOrWhiteSpace(print.FileName) ? rendered.FileName : print.FileName,
                rendered.Content, ContentType.Parse(rendered.ContentType));
        }

        mime.Body = body.ToMessageBody();
        mime.MessageId = MimeUtils.GenerateMessageId(account.Email.Split('@').Last());

        await TransmitAsync(account, mime, cancellationToken);
        var sentUid = await AppendToSentAsync(account, mime, cancellationToken);

        return await unitOfWork.ExecuteAsync(async ct =>
        {
            var folder = await SentFolderAsync(account, onServer: sentUid is not null, ct);
            var stored = await store.StoreAsync(account, folder, sentUid?.Id, mime, outgoing: true, seen: true, flagged: false, ct);
            foreach (var link in request.Links)
                await links.AddAsync(stored, link.Kind, link.TargetId, manual: false, ct);
            if (request.DraftId is { } draftId)
                await db.Drafts.Where(d => d.Id == draftId && d.UserId == sender.UserId).ExecuteDeleteAsync(ct);
            await db.SaveChangesAsync(ct);
            return stored.Id;
        }, cancellationToken);
    }

    // The notification channel: the body is already rendered and travels
    // with its files; the sent copy is stored like any other, without links.
    public async Task SendNotificationAsync(MailAccount account, NotificationMessage notification, CancellationToken cancellationToken)
    {
        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(account.DisplayName ?? account.Name, account.Email));
        mime.To.Add(new MailboxAddress(notification.RecipientName ?? "", notification.Address));
        mime.Subject = notification.Subject;

        var body = new BodyBuilder { TextBody = notification.Body, HtmlBody = MailText.ToHtml(notification.Body) };
        foreach (var file in notification.Attachments)
            body.Attachments.Add(file.FileName, file.Content, ContentType.Parse(file.ContentType));
        mime.Body = body.ToMessageBody();
        mime.MessageId = MimeUtils.GenerateMessageId(account.Email.Split('@').Last());

        await TransmitAsync(account, mime, cancellationToken);

        var sentUid = await AppendToSentAsync(account, mime, cancellationToken);
        var sent = await SentFolderAsync(account, onServer: sentUid is not null, cancellationToken);
        await store.StoreAsync(account, sent, sentUid?.Id, mime, outgoing: true, seen: true, flagged: false, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    // Every outbound mail message of this service goes through this; nothing else here opens an
    // SMTP connection.
    private async Task TransmitAsync(MailAccount account, MimeMessage mime, CancellationToken cancellationToken)
    {
        RedirectInTestDatabase(mime);
        using var smtp = await MailConnector.SmtpAsync(account, accounts.Credentials(account), cancellationToken);
        await smtp.SendAsync(mime, cancellationToken);
        await smtp.DisconnectAsync(true, cancellationToken);
        logger.LogInformation("E-mail \"{Subject}\" sent from account {Account}.", mime.Subject, account.Id);
    }

    // Only a test database redirects, to its test recipient; without one it refuses the mail,
    // so a test database can never deliver to real recipients by accident.
    private void RedirectInTestDatabase(MimeMessage mime)
    {
        if (database?.IsTest != true) return;
        var test = SafeMode.TestRecipient(database)
            ?? throw new DomainException("test_database_mail_blocked");

        var recipients = mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes)
            .Select(m => m.Address).ToList();
        if (recipients.All(r => string.Equals(r, test, StringComparison.OrdinalIgnoreCase))) return;

        mime.To.Clear();
        mime.Cc.Clear();
        mime.Bcc.Clear();
        mime.To.Add(MailboxAddress.Parse(test));
        mime.Subject = SafeMode.RedirectedSubject(mime.Subject ?? "", string.Join(", ", recipients));
    }

    /// <summary>Appends the copy to the Sent folder the server names (identified by flag).</summary>
    private async Task<MailKit.UniqueId?> AppendToSentAsync(MailAccount account, MimeMessage mime, CancellationToken cancellationToken)
    {
        if (database?.IsTest == true) return null;
        if (string.IsNullOrWhiteSpace(account.ImapHost) || SavesSentItself(account)) return null;

        // The Sent folder is whatever the server flags as it; the local-only
        // "~sent" is the fallback when there is none to append to.
        var remote = await db.Folders.AsNoTracking().Where(f => f.AccountId == account.Id && f.Kind == MailFolderKind.Sent)
            .Select(f => f.Path).FirstOrDefaultAsync(cancellationToken);
        if (remote is null) return null;

        try
        {
            using var imap = await MailConnector.ImapAsync(account, accounts.Credentials(account), cancellationToken);
            var folder = await imap.GetFolderAsync(remote, cancellationToken);
            await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
            var uid = await folder.AppendAsync(mime, MessageFlags.Seen, cancellationToken);
            await imap.DisconnectAsync(true, cancellationToken);
            return uid;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "Copy of a sent e-mail to the Sent folder of account {Account} failed", account.Id);
            return null;
        }
    }

    /// <summary>
    /// Servers that save the sent copy into the Sent folder themselves (detected by the server)
    /// — appending again only produces a duplicate.
    /// </summary>
    private static bool SavesSentItself(MailAccount account) =>
        account.SmtpHost is { } host && (host.Contains("gmail", StringComparison.OrdinalIgnoreCase)
            || host.Contains("office365", StringComparison.OrdinalIgnoreCase)
            || host.Contains("outlook", StringComparison.OrdinalIgnoreCase));

    private async Task<MailFolder> SentFolderAsync(MailAccount account, bool onServer, CancellationToken cancellationToken)
    {
        if (onServer)
        {
            var remote = await db.Folders.FirstOrDefaultAsync(f => f.AccountId == account.Id && f.Kind == MailFolderKind.Sent, cancellationToken);
            if (remote is not null) return remote;
        }
        var local = await db.Folders.FirstOrDefaultAsync(f => f.AccountId == account.Id && f.Path == "~sent", cancellationToken);
        if (local is not null) return local;

        local = new MailFolder { AccountId = account.Id, Path = "~sent", Name = "Wysłane (aplikacja)", Kind = MailFolderKind.Sent, Complete = true };
        db.Folders.Add(local);
        await db.SaveChangesAsync(cancellationToken);
        return local;
    }

    private async Task<string> WithSignaturesAsync(
        string text, MailAccount account, Guid userId, CancellationToken cancellationToken)
    {
        var parts = new List<string> { text.TrimEnd() };
        var personal = await accounts.SignatureAsync(userId, cancellationToken);
        var signatures = new[] { personal, account.Kind == MailAccountKind.Personal ? account.Signature : null }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (signatures.Count > 0) parts.Add("-- \n" + string.Join("\n\n", signatures));
        return string.Join("\n\n", parts);
    }
}
