using Microsoft.EntityFrameworkCore;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

public sealed partial class MailboxService
{
    /// <summary>The message for an automation action, tracked so the action's changes are saved with the unit of work.</summary>
    internal Task<MailMessage?> FindMessageAsync(MailDbContext context, Guid id, CancellationToken cancellationToken) =>
        context.Messages.SingleOrDefaultAsync(m => m.Id == id, cancellationToken);

    /// <summary>Unread counts (folders, <see cref="MailMenuBadge"/>) are counted live from the store, so nothing is cached to drop.</summary>
    internal Task InvalidateUnreadCountAsync(MailDbContext context, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc cref="InvalidateUnreadCountAsync"/>
    internal Task InvalidateAfterReadChangeAsync(MailDbContext context, MailMessage message, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>No live channel carries mailbox changes; the mailbox shows them on its next load.</summary>
    internal Task PublishMessageChangedAsync(MailMessage message, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// One message's share of a bulk action that only changes its own state; true when it changed.
    /// Read and flag changes are marked for the next sync to push to the server, a delete waits for
    /// the server to confirm it.
    /// </summary>
    private static bool Apply(MailMessage message, MailBulkRequest request)
    {
        switch (request.Action)
        {
            case MailBulkAction.MarkSeen or MailBulkAction.MarkUnseen:
                var seen = request.Action == MailBulkAction.MarkSeen;
                if (message.Seen == seen) return false;
                message.Seen = seen;
                message.FlagsChanged = true;
                return true;
            case MailBulkAction.Flag or MailBulkAction.Unflag:
                var flagged = request.Action == MailBulkAction.Flag;
                if (message.Flagged == flagged) return false;
                message.Flagged = flagged;
                message.FlagsChanged = true;
                return true;
            case MailBulkAction.Assign or MailBulkAction.Unassign:
                var assignee = request.Action == MailBulkAction.Assign ? request.AssignedUserId : null;
                if (message.AssignedUserId == assignee) return false;
                message.AssignedUserId = assignee;
                return true;
            case MailBulkAction.Delete:
                if (message.PendingDelete) return false;
                message.PendingDelete = true;
                return true;
            default:
                return false;
        }
    }
}
