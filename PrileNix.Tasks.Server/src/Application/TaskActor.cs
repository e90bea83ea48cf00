/*
 * Builds the current user's id, names, group ids and two permission claims, then decides from
 * these whether that user may see or change a task.
 */
using System.Security.Claims;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Tasks.Server.Domain;

namespace PrileNix.Tasks.Server.Application;

/// <summary>
/// Visibility and rights of a task. The user's groups are read from the user directory.
/// </summary>
public sealed record TaskActor(
    Guid UserId,
    string UserName,
    IReadOnlySet<Guid> Groups,
    bool ViewAll,
    bool Manage)
{
    /// <summary>Display name of the user.</summary>
    public string DisplayName { get; init; } = UserName;

    public static async Task<TaskActor> OfAsync(ClaimsPrincipal principal, ICurrentUser user,
        IUserDirectory directory, CancellationToken cancellationToken)
    {
        // Without a user id the caller is rejected before the directory is queried.
        var userId = user.UserId ?? throw new ForbiddenException();
        var groups = (await directory.GetGroupsOfUserAsync(userId, cancellationToken)).Select(g => g.Id).ToHashSet();
        return new TaskActor(userId, user.UserName ?? "", groups,
            principal.HasClaim("permission", "tasks.view-all"),
            principal.HasClaim("permission", "tasks.manage"))
        {
            DisplayName = user.DisplayName ?? user.UserName ?? ""
        };
    }

    /// <summary>
    /// A task counts as the user's if it is assigned to them directly or to any group they belong
    /// to.
    /// </summary>
    public bool IsAssignee(WorkTask task) =>
        task.AssigneeUserId == UserId || task.AssigneeGroupId is { } g && Groups.Contains(g);

    public bool Sees(WorkTask task) => ViewAll || Manage || IsAssignee(task) || task.AuthorId == UserId;

    /// <summary>
    /// Same as Sees minus ViewAll, so a view-all holder without manage can read others' tasks but
    /// not change them.
    /// </summary>
    public bool Changes(WorkTask task) => Manage || IsAssignee(task) || task.AuthorId == UserId;
}
