/*
 * Reads users from the EF Core store without change tracking and maps them to access or contact
 * records. A user counts as active when LockoutEnd is null or not after the clock's current time.
 * FindAsync loads one user, gathers role names only for active users, and turns those roles into
 * permissions through PermissionService. ContactsAsync lists every user, ordered by user name.
 */
using Microsoft.AspNetCore.Identity;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Users;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Infrastructure.Users;

// Read projection of the user store for cross-module callers — CRM staff listing and role
// resolution. Tenant-owned: lives with the user store in Infrastructure.

public sealed class UserAccessReader(CoreDbContext db, PermissionService permissions, TimeProvider clock) : IUserAccessReader
{
    public async Task<UserAccess?> FindAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var now = clock.GetUtcNow();         // injectable seam — tests pin user "active" vs "locked" against wall-clock
        var u = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new { u.UserName, u.FirstName, u.LastName, u.Email, Active = u.LockoutEnd == null || u.LockoutEnd <= now })
            .FirstOrDefaultAsync(cancellationToken);
        // An unknown id yields null rather than an exception.
        if (u is null) return null;
        // A locked user gets an empty role list, so permissions are resolved from no roles. For
        // example, a LockoutEnd one hour ahead gives Active false and roles [].
        var roles = u.Active
            ? await db.UserRoles.Where(r => r.UserId == userId)
                .Join(db.Roles, r => r.RoleId, r => r.Id, (r, role) => role.Name ?? "")
                .ToListAsync(cancellationToken)
            : [];
        return new UserAccess(userId, u.UserName ?? "", u.Email, u.Active, await permissions.GetForRolesAsync(roles, cancellationToken)) { DisplayName = UserNames.Display(u.FirstName, u.LastName, u.UserName) };
    }

    public async Task<IReadOnlyList<UserContact>> ContactsAsync(CancellationToken cancellationToken = default)
    {
        var now = clock.GetUtcNow();         // injectable seam, as in FindAsync above
        var users = await db.Users.AsNoTracking()
            .OrderBy(u => u.UserName)
            .Select(u => new { u.Id, u.UserName, u.FirstName, u.LastName, u.Email, Active = u.LockoutEnd == null || u.LockoutEnd <= now })
            .ToListAsync(cancellationToken);
        // Display names are built in memory after the query, and a null user name becomes "".
        return users.Select(u => new UserContact(u.Id, u.UserName ?? "", u.Email, u.Active) { DisplayName = UserNames.Display(u.FirstName, u.LastName, u.UserName) }).ToList();
    }
}
