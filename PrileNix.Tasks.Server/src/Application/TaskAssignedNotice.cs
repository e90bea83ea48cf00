using PrileNix.Contracts.Server;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;

namespace PrileNix.Tasks.Server.Application;

/// <summary>
/// After commit: notifies the assignee, or the members of the assigned group, of a task assignment.
/// </summary>
public sealed class TaskAssignedNotice(IUserNotices notices, IUserDirectory directory)
    : IPostCommitEventHandler<TaskAssignedEvent>
{
    private readonly IUserNotices notices = notices;
    private readonly IUserDirectory directory = directory;

    public async Task HandleAsync(TaskAssignedEvent domainEvent, CancellationToken cancellationToken)
    {
        // A direct user assignee takes precedence over the group. With neither set, nobody is
        // notified.
        var recipients = domainEvent.AssigneeUserId is { } userId
            ? new List<Guid> { userId }
            : domainEvent.AssigneeGroupId is { } groupId
                ? (await directory.GetMembersAsync(groupId, cancellationToken)).ToList()
                : new List<Guid>();

        // Whoever made the assignment needs no notice of it.
        recipients.RemoveAll(u => u == domainEvent.ActorId);

        // The list can be empty here, for example when the actor is the group's only member.
        await notices.SendAsync(recipients, new UserNotice("tasks", "Tasks.Notice.Title",
                [domainEvent.Title], "Tasks.Notice.Text",
                [domainEvent.By],
                $"tasks/{domainEvent.TaskId}"),
            cancellationToken);
    }
}
