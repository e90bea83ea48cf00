/*
 * Runs mail-side rule actions for the automation engine. It declares four action keys that rules
 * can attach to received, moved or colored mail events, and it supplies pick-list options for the
 * colour and folder actions. RunAsync finds the message named by the event's mail.message link
 * through MailboxService on the shared MailDbContext and changes it according to the action key.
 * For every action except mark-read, it then invalidates cached state and publishes a change
 * notification.
 */
using PrileNix.Contracts.Server;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Sales.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Mail.Server.Application;

/// <summary>Automatyzacje poczty: ustawienie/usunięcie przeczytania, kolor, przeniesienie do folderu/kategorii,
/// przypisanie do zadania (e-mail jako Link[kind=mail.message]).</summary>
public sealed class MailAutomationActions(MailDbContext db, MailboxService mailbox, IUserDirectory directory) : IAutomationActions
{
    public const string MarkRead = "mail.mark_read";
    public const string Color = "mail.color";
    public const string MoveTo = "mail.move_to";
    public const string AssignToTask = "mail.assign";

    /// <summary>
    /// All four definitions share this array, so any of the actions can follow any of these three
    /// events.
    /// </summary>
    private static readonly string[] Sources = ["mail.received", "mail.moved", "mail.colored"];

    /// <summary>
    /// Color and MoveTo pass true, and they are the only keys for which OptionsAsync returns
    /// options.
    /// </summary>
    public IReadOnlyList<AutomationActionDefinition> Definitions { get; } =
    [
        new(MarkRead, "Mail.RuleAction.MarkRead", Sources, false),
        new(Color, "Mail.RuleAction.Color", Sources, true),
        new(MoveTo, "Mail.RuleAction.MoveTo", Sources, true),
        new(AssignToTask, "Mail.RuleAction.Assign", Sources, false)
    ];

    /// <summary>
    /// Colour options list active categories, ordered by Order and then Name, with the category id
    /// as the value. Folder options are the distinct folder names across all accounts, sorted
    /// case-insensitively in the current culture, with the name used as both value and label. Any
    /// other key gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AutomationActionOption>> OptionsAsync(string actionKey, CancellationToken cancellationToken) => actionKey switch
    {
        Color => (await db.Categories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Order).ThenBy(c => c.Name)
            .ToListAsync(cancellationToken)).Select(c => new AutomationActionOption(c.Id.ToString(), c.Name)).ToList(),
        MoveTo => (await db.Folders.AsNoTracking()
            .Select(f => f.Name).Distinct().ToListAsync(cancellationToken))
            .Order(StringComparer.CurrentCultureIgnoreCase).Select(n => new AutomationActionOption(n, n)).ToList(),
        _ => []
    };

    public async Task RunAsync(string actionKey, string? value, AutomationEvent automationEvent, Guid? assigneeUserId, CancellationToken cancellationToken)
    {
        // Only the first mail.message link is used. A missing link and an unknown message each
        // throw with a translation key.
        var messageId = automationEvent.Links.FirstOrDefault(l => l.Kind == "mail.message")?.TargetId
            ?? throw new InvalidOperationException(MailTranslationKeys.TriggerWithoutMessage);
        var message = await mailbox.FindMessageAsync(db, messageId, cancellationToken)
            ?? throw new InvalidOperationException(MailTranslationKeys.MessageNotFound);

        switch (actionKey)
        {
            case MarkRead:
                // Only the exact text of bool.FalseString marks the message unread. Null, blank or
                // any other value marks it read.
                var unread = value == bool.FalseString;
                // If the message is already in the target state, nothing happens. For example,
                // with value "False" and Seen false, unread is true, Seen differs from it, and the
                // method returns.
                if (message.Seen != unread) return;
                message.Seen = !unread;
                message.FlagsChanged = true;
                await mailbox.InvalidateUnreadCountAsync(db, cancellationToken);
                return;

            case Color:
                // Text that is not a Guid makes the Guid constructor throw.
                Guid? categoryId = string.IsNullOrWhiteSpace(value) ? null : new Guid(value);
                // The message's categories are its colours: a blank value clears them, a category is added.
                var (colored, _, _) = await mailbox.CategoriesAsync([message.Id], new MailBulkRequest
                {
                    Action = categoryId is null ? MailBulkAction.ClearCategories : MailBulkAction.AddCategory,
                    CategoryId = categoryId,
                }, cancellationToken);
                // If no message was changed, the method returns before invalidation and
                // publishing.
                if (colored == 0) return;
                break;

            case MoveTo:
                var name = value?.Trim();
                if (string.IsNullOrEmpty(name)) return;
                // All folders of the message's account are loaded, including system ones, so a rule
                // can still target a system folder by name or path.
                var folders = await db.Folders.Where(f => f.AccountId == message.AccountId).ToListAsync(cancellationToken);
                // A name match wins over a path match, and the first folder found in load order is
                // used. An unmatched value leaves the message where it is.
                var folder = folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.CurrentCultureIgnoreCase));
                folder ??= folders.FirstOrDefault(f => string.Equals(f.Path, name, StringComparison.CurrentCultureIgnoreCase));
                if (folder is null) return;
                MailboxService.MoveTo(message, folder.Id);
                break;

            case AssignToTask:
                // The rule engine's own task already carries the message as its mail.message link;
                // the action hands the message itself to the rule's assignee.
                message.AssignedUserId = assigneeUserId ?? throw new InvalidOperationException(MailTranslationKeys.RuleAssigneeRequired);
                break;

            default:
                throw new InvalidOperationException(MailTranslationKeys.UnknownActionKey);
        }

        // Reached by Color, MoveTo and AssignToTask; MarkRead returns before this.
        await mailbox.InvalidateAfterReadChangeAsync(db, message, cancellationToken);
        await mailbox.PublishMessageChangedAsync(message, cancellationToken);
    }
}
