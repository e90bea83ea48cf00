/*
 * Turns task events (assignment, a new comment, a due date) into queued notifications. Each public
 * method fills in template parameters and hands them to one shared routine. That routine works out
 * who should hear about the task and enqueues one request per recipient. Recipients come from the
 * assignee or the assignee's group, optionally plus the author, minus the user who caused the
 * event. Only active users found in the directory get a message.
 */
using PrileNix.Contracts.Server;
using PrileNix.Tasks.Server.Domain;

namespace PrileNix.Tasks.Server.Application;

public sealed class TaskNotifications
{
    private readonly INotificationService notifications;
    private readonly IUserDirectory directory;
    private readonly IPublicUrls urls;

    public TaskNotifications(INotificationService notifications, IUserDirectory directory, IPublicUrls urls)
    {
        this.notifications = notifications;
        this.directory = directory;
        this.urls = urls;
    }

    /// <summary>
    /// The due text falls back to "-" and a missing comment to an empty string, so every template
    /// parameter always has a value.
    /// </summary>
    public Task AssignedAsync(WorkTask task, string by, Guid? actorId, CancellationToken cancellationToken, string? comment = null) =>
        SendAsync(task, "tasks.assigned", new()
        {
            ["title"] = task.Title,
            ["by"] = by,
            ["due"] = TaskService.Due(task.DueDate, task.DueTime) ?? "-",
            ["comment"] = comment ?? "",
            ["link"] = urls.App($"/tasks/{task.Id}"),
        }, actorId, false, cancellationToken);

    public Task CommentedAsync(WorkTask task, string by, Guid? actorId, string text, CancellationToken cancellationToken) =>
        SendAsync(task, "tasks.comment", new()
        {
            ["title"] = task.Title,
            ["by"] = by,
            ["text"] = text,
            ["link"] = urls.App($"/tasks/{task.Id}"),
        }, actorId, true, cancellationToken);

    public Task DueAsync(WorkTask task, CancellationToken cancellationToken) =>
        SendAsync(task, "tasks.due", new()
        {
            ["title"] = task.Title,
            ["due"] = TaskService.Due(task.DueDate, task.DueTime) ?? "-",
            ["link"] = urls.App($"/tasks/{task.Id}"),
        }, null, false, cancellationToken);

    /// <summary>
    /// An individual assignee takes precedence, so group members are looked up only when no user is
    /// assigned. For example, with group members A, B and C, author C, actor B and includeAuthor
    /// true, the set is {A, C}; if C is inactive, only A is notified.
    /// </summary>
    private async Task SendAsync(WorkTask task, string template, Dictionary<string, string> parameters, Guid? actorId, bool includeAuthor, CancellationToken cancellationToken)
    {
        var recipients = new HashSet<Guid>();
        if (task.AssigneeUserId is { } assignee)
            recipients.Add(assignee);
        else if (task.AssigneeGroupId is { } group)
            recipients.UnionWith(await directory.GetMembersAsync(group, cancellationToken));

        if (includeAuthor && task.AuthorId is { } author)
            recipients.Add(author);
        if (actorId is { } actor)
            recipients.Remove(actor);

        var users = await directory.GetUsersAsync(cancellationToken);
        // Every request shares the same parameters dictionary and the same task:{id} reference.
        foreach (var user in users.Where(u => u.Active && recipients.Contains(u.Id)))
            await notifications.EnqueueAsync(new NotificationRequest
            {
                Template = template,
                Recipient = new NotificationRecipient(user.DisplayName, UserId: user.Id),
                Parameters = parameters,
                Reference = $"task:{task.Id}",
            }, cancellationToken);
    }
}
