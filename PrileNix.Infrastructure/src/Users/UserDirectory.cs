/*
 * Reads users, groups and group memberships from the database as read-only lists. Each method runs
 * one untracked query. A user counts as active when their lockout end is unset or not later than
 * the injected clock's current UTC time. Group lists come back highest priority first, with name
 * breaking ties.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Users;

public sealed class UserDirectory : IUserDirectory
{
    private readonly CoreDbContext db;
    private readonly TimeProvider clock;

    public UserDirectory(CoreDbContext db, TimeProvider clock)
    {
        this.db = db; this.clock = clock;
    }

    public async Task<IReadOnlyList<DirectoryUser>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        // Reading the time once judges every user against the same instant, and a lockout ending
        // exactly now counts as active.
        var now = clock.GetUtcNow();
        var users = await db.Users.AsNoTracking().OrderBy(u => u.UserName)
            .Select(u => new { u.Id, u.UserName, u.FirstName, u.LastName,
                Active = u.LockoutEnd == null || u.LockoutEnd <= now })
            .ToListAsync(cancellationToken);
        // The query finishes before this step, so the display-name helper runs in memory, and a
        // null user name becomes an empty string.
        return users.Select(u => new DirectoryUser(u.Id, u.UserName ?? "", u.Active)
            { DisplayName = Contracts.Users.UserNames.Display(u.FirstName, u.LastName, u.UserName) }).ToList();
    }

    public async Task<IReadOnlyList<UserGroupInfo>> GetGroupsAsync(CancellationToken cancellationToken = default)
        => await db.UserGroups.AsNoTracking().OrderByDescending(g => g.Priority).ThenBy(g => g.Name)
            .Select(g => new UserGroupInfo(g.Id, g.Name, g.Priority))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// The Any subquery lists each matching group once, even if the user has duplicate membership
    /// rows.
    /// </summary>
    public async Task<IReadOnlyList<UserGroupInfo>> GetGroupsOfUserAsync(Guid userId, CancellationToken cancellationToken = default)
        => await db.UserGroups.AsNoTracking()
            .Where(g => db.UserGroupMembers.Any(m => m.GroupId == g.Id && m.UserId == userId))
            .OrderByDescending(g => g.Priority).ThenBy(g => g.Name)
            .Select(g => new UserGroupInfo(g.Id, g.Name, g.Priority))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// No ordering is applied, and a group with no members yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetMembersAsync(Guid groupId, CancellationToken cancellationToken = default)
        => await db.UserGroupMembers.AsNoTracking().Where(m => m.GroupId == groupId).Select(m => m.UserId)
            .ToListAsync(cancellationToken);
}
