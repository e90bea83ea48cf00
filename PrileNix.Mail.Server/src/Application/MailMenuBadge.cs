using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

/// <summary>The number next to the Mail menu entry: unread messages in the inboxes the user may read.</summary>
public sealed class MailMenuBadge(MailDbContext db, MailAccountService accounts) : IMenuBadgeSource
{
    public string Href => "mail";

    public string? Permission => MailPermissions.Use;

    public async Task<int> CountAsync(ClaimsPrincipal user, CancellationToken cancellationToken)
    {
        var sender = MailPlugin.Sender(user);
        var readable = (await accounts.RightsAsync(sender.UserId, sender.Manager, cancellationToken))
            .Where(r => r.Value.Read).Select(r => r.Key).ToList();
        if (readable.Count == 0) return 0;
        var inboxes = db.Folders.Where(f => readable.Contains(f.AccountId) && f.Kind == MailFolderKind.Inbox).Select(f => f.Id);
        // Counted by the shown folder, like the folder counters of the mailbox.
        return await db.Messages.CountAsync(m => readable.Contains(m.AccountId) && !m.Seen && !m.DeletedOnServer
                                                 && inboxes.Contains(m.TargetFolderId ?? m.FolderId), cancellationToken);
    }
}
