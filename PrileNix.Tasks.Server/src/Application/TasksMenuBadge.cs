/*
 * Produces the sidebar tasks badge by building a task actor from the caller's claims and directory
 * groups, then asking the task service for that actor's new-task count.
 */
using System.Security.Claims;
using PrileNix.Contracts.Server;

namespace PrileNix.Tasks.Server.Application;

/// <summary>Счётчик «Задачи» в сайдбаре — количество новых задач текущего пользователя.</summary>
internal sealed class TasksMenuBadge(IUserDirectory directory, TaskService tasks) : IMenuBadgeSource
{
    public string Href => "tasks";
    public string Permission => "tasks.view";

    public async Task<int> CountAsync(ClaimsPrincipal principal, CancellationToken cancellationToken)
    {
        var sub = principal.FindFirstValue("sub");
        // A missing or non-GUID sub claim gives a zero badge instead of an error.
        if (!Guid.TryParse(sub, out var userId)) return 0;

        // Group ids come from the directory lookup, and the two permission claims become boolean
        // flags.
        var actor = new TaskActor(userId, principal.Identity?.Name ?? "",
            (await directory.GetGroupsOfUserAsync(userId, cancellationToken)).Select(g => g.Id).ToHashSet(),
            principal.HasClaim("permission", "tasks.view-all"),
            principal.HasClaim("permission", "tasks.manage"));

        return await tasks.NewCountAsync(actor, cancellationToken);
    }
}
