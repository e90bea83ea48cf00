/*
 * Exposes admin HTTP endpoints for managing user accounts and user groups, with both route groups
 * nested under one /admin group that requires a single permission. User handlers use ASP.NET
 * Identity's UserManager for accounts, roles, claims and passwords, while group membership and
 * refresh-token revocation go straight to CoreDbContext. Shared helpers compare a wanted set of
 * roles, groups or members with the stored one, so only the differences are written. Ensure turns
 * a failed IdentityResult into a ValidationException with localized messages. Locking an account,
 * setting a password and resetting 2FA revoke the user's active refresh tokens.
 */
using System.Security.Claims;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Users;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Użytkownicy systemu.
/// </summary>
public static class UserEndpoints
{
    /// <summary>
    /// Mapuje moduł pod <c>/admin/users</c> i <c>/admin/groups</c>.
    /// </summary>
    public static void MapUserEndpoints(this IEndpointRouteBuilder api)
    {
        // Both child groups inherit this tag and permission requirement, so every route mapped
        // below needs core.users.manage.
        var admin = api.MapGroup("/admin").WithTags("Users").RequirePermission("core.users.manage");

        MapUsers(admin.MapGroup("/users"));
        MapGroups(admin.MapGroup("/groups"));
    }

    private static void MapUsers(RouteGroupBuilder users)
    {
        // Loads users, role assignments, group memberships, the 2FA policy and two claim-based
        // flags in separate queries, then matches them to each user in memory by scanning the role
        // and membership lists.
        users.MapGet("/", async (CoreDbContext db, System.TimeProvider clock, TwoFactorService twoFactor, CancellationToken ct) =>
        {
            var now = clock.GetUtcNow();

            // Role i członkostwa wczytywane hurtem i doczepiane użytkownikom
            // w pamięci zamiast osobnego zapytania na każdego użytkownika.
            List<AppUser> users = await db.Users.AsNoTracking().OrderBy(u => u.UserName).ToListAsync(ct);
            // Yields one (UserId, role name) row per assignment, so a user without roles gets no
            // rows and ends up with an empty role list.
            var roles = await db.UserRoles.AsNoTracking().Join(db.Roles, ur => ur.RoleId, r => r.Id,
                (ur, r) => new { ur.UserId, r.Name }).ToListAsync(ct);
            var groups = await db.UserGroupMembers.AsNoTracking().ToListAsync(ct);
            TwoFactorPolicy policy = await twoFactor.PolicyAsync(ct);

            // Flagę jednym zapytaniem zamiast per użytkownik.
            var flagged = (await db.UserClaims.AsNoTracking()
                .Where(c => c.ClaimType == "tfc.2fa.required")
                .Select(c => c.UserId).ToListAsync(ct)).ToHashSet();

            // SMS jako sposób logowania tej osoby — jednym zapytaniem.
            var sms = (await db.UserClaims.AsNoTracking()
                .Where(c => c.ClaimType == "tfc.2fa.sms")
                .Select(c => c.UserId).ToListAsync(ct)).ToHashSet();

            return users.Select(u =>
            {
                // Null role names become empty strings, so sorting and the DTO never see null.
                var assigned = roles.Where(r => r.UserId == u.Id).Select(r => r.Name ?? "").OrderBy(r => r).ToList();
                // Everyone mode enforces 2FA for every user; Roles mode enforces it when any
                // assigned role is in policy.Roles, e.g. roles [Admin, Staff] with policy roles
                // [Staff] gives true; any other mode gives false.
                bool enforced = policy.Mode == TwoFactorMode.Everyone ||
                    (policy.Mode == TwoFactorMode.Roles && assigned.Any(policy.Roles.Contains));

                // The lock flag is true only while LockoutEnd lies after now, so a past or null
                // end means unlocked; SmsTwoFactor needs both TwoFactorEnabled and the sms claim.
                return new UserAdminDto(u.Id, u.UserName ?? "", u.Email, assigned,
                groups.Where(g => g.UserId == u.Id).Select(g => g.GroupId).ToList(),
                // Traktujemy użytkownika jako zablokowanego dopóki jest blokada
                // i wygasa w przyszłości (bezterminowa = MaxValue).
                u.LockoutEnd is { } end && end > now)
                { TwoFactorEnabled = u.TwoFactorEnabled, TwoFactorRequired = flagged.Contains(u.Id), TwoFactorRequiredByPolicy = enforced,
                    FirstName = u.FirstName, LastName = u.LastName, Phone = u.PhoneNumber,
                    PhoneConfirmed = u.PhoneNumberConfirmed, PendingPhone = u.PendingPhoneNumber,
                    SmsTwoFactor = u.TwoFactorEnabled && sms.Contains(u.Id) };
            }).ToList();
        });

        // Wymuszenie konfiguracji 2FA — użytkownik dostaje znacznik
        // tfc.2fa.required. Zapis zastępuje istniejący znacznik: stary usuwamy,
        // a nowy dodajemy tylko wtedy, gdy wymuszenie jest włączane.
        users.MapPut("/{id:guid}/2fa/required", async (Guid id, SetTwoFactorRequiredRequest request, UserManager<AppUser> manager) =>
        {
            // Identity looks users up by string id, so the route Guid is converted; an unknown id
            // becomes NotFoundException.
            AppUser user = await manager.FindByIdAsync(id.ToString())
                ?? throw new NotFoundException("User", id);

            // Every claim of this type is collected, so even several existing markers leave at
            // most one after the call.
            var existing = (await manager.GetClaimsAsync(user)).Where(c => c.Type == "tfc.2fa.required").ToList();
            if (existing.Count > 0)
            {
                await manager.RemoveClaimsAsync(user, existing);
            }

            if (request.Required)
            {
                // The list endpoint checks only the claim type, so the presence of this claim is
                // what counts, not its value.
                await manager.AddClaimAsync(user, new System.Security.Claims.Claim("tfc.2fa.required", "true"));
            }

            // Turning the requirement off for a user without the marker changes nothing and still
            // returns 204.
            return Results.NoContent();
        });

        // Awaryjne usunięcie 2FA, gdy użytkownik nie ma drugiego składnika pod
        // ręką (np. zgubiony telefon). Poza wyczyszczeniem 2FA wymusza ponowne
        // logowanie i zostawia ślad w dzienniku audytu.
        users.MapPost("/{id:guid}/2fa/reset", async (
            HttpContext http, Guid id, UserManager<AppUser> manager, CoreDbContext db,
            System.TimeProvider clock, CancellationToken ct) =>
        {
            AppUser user = await manager.FindByIdAsync(id.ToString())
                ?? throw new NotFoundException("User", id);

            // If the reset throws, neither the session revocation nor the audit entry below
            // happens.
            await TwoFactorService.ResetAsync(manager, db, user, ct);

            // Revokujemy istniejące sesje refresh tokenów, żeby użytkownik został
            // wylogowany. Bez tego admin "odblokowałby" 2FA, ale maszyna z
            // aktywną sesją odnawiałaby sobie dostęp dalej.
            await RevokeSessionsAsync(db, user.Id, clock, ct);

            // The audit entry is written only after both the reset and the revocation have
            // finished.
            Audit.Write(http, "two_factor_reset", true, user.UserName, user.UserName);

            return Results.NoContent();
        });

        // Returns only role names, in the order the database sorts them.
        users.MapGet("/roles", async (CoreDbContext db, CancellationToken ct) =>
            await db.Roles.AsNoTracking().OrderBy(r => r.Name).Select(r => r.Name).ToListAsync(ct));

        users.MapPost("/", async (HttpContext http, CreateUserRequest request, UserManager<AppUser> manager, UserProfiles profiles,
            CoreDbContext db, IStringLocalizer localizer, LicenseLimits limits, ICurrentDatabase database, CancellationToken ct) =>
        {
            // The seat check for one new user runs first, so a full license rejects the request
            // before any other validation.
            await limits.EnsureCanAddUsersAsync(database.Key, 1, ct);

            // Nazwy kont serwisowych są zarezerwowane.
            if (ServiceSessions.IsServiceUserName(request.UserName?.Trim()))
            {
                // The check uses the trimmed name, the same value stored below, so a name that
                // differs from a reserved one only by surrounding spaces is refused too.
                throw new DomainException("user_name_reserved", "serwis.");
            }

            (string firstName, string lastName) = UserProfiles.Names(request.FirstName, request.LastName);
            // Version 7 GUIDs are time-ordered; LockoutEnabled is set so the admin lock in the
            // update endpoint can be applied later.
            var user = new AppUser
            {
                Id = Guid.CreateVersion7(),
                UserName = request.UserName?.Trim(),
                Email = Clean(request.Email),
                FirstName = firstName,
                LastName = lastName,
                LockoutEnabled = true
            };

            // The phone is applied before CreateAsync so it is stored with the new account; the
            // returned flag decides whether the audit entry below is written.
            bool confirmedByAdministrator = await profiles.SetByAdministratorAsync(user, request.Phone, request.PhoneConfirmed);

            // A missing password is passed to Identity as an empty string instead of null, so it
            // goes through the normal password validation.
            IdentityResult created = await manager.CreateAsync(user, request.Password ?? "");
            // A failed creation throws here, before any roles or groups are assigned.
            Ensure(created, localizer);

            // Do dziennika tylko wtedy, gdy telefon potwierdził administrator.
            if (confirmedByAdministrator)
            {
                Audit.Write(http, "phone_confirmed_by_administrator", true, user.UserName,
                    user.UserName, user.PhoneNumber);
            }

            // Roles and groups are set after the account is stored, so an error in either surfaces
            // when the account already exists.
            await SetRolesAsync(manager, user, request.Roles, localizer);
            await SetGroupsAsync(db, user.Id, request.GroupIds, ct);
            return Results.Ok(new CreatedResponse(user.Id));
        });

        users.MapPut("/{id:guid}", async (
            HttpContext http, Guid id, UpdateUserRequest request, System.Security.Claims.ClaimsPrincipal principal,
            UserManager<AppUser> manager, UserProfiles profiles, CoreDbContext db, System.TimeProvider clock, IStringLocalizer localizer,
            LicenseLimits limits, ICurrentDatabase database, CancellationToken ct) =>
        {
            AppUser user = await manager.FindByIdAsync(id.ToString()) ?? throw new NotFoundException("User", id);

            // Odblokowanie zablokowanego konta zajmuje miejsce w limicie licencji.
            if (!request.Locked && user.LockoutEnd is { } lockedUntil && lockedUntil > clock.GetUtcNow())
            {
                // The seat check runs only when the request unlocks an account whose lockout is
                // still in the future; edits to active accounts skip it.
                await limits.EnsureCanAddUsersAsync(database.Key, 1, ct);
            }

            // Guid.ToString gives the lowercase hyphenated form, so the sub claim must hold the id
            // in exactly that form to count as the caller's own account.
            bool own = principal.FindFirstValue("sub") == id.ToString();
            // An administrator editing their own account may not lock it or drop Administrator
            // while holding it, e.g. own request with roles [Staff] for a current Administrator
            // throws.
            if (own && (request.Locked || (!request.Roles.Contains("Administrator") && await manager.IsInRoleAsync(user, "Administrator"))))
            {
                throw new DomainException("user_cannot_lock_self");
            }

            (user.FirstName, user.LastName) = UserProfiles.Names(request.FirstName, request.LastName);
            // The profile helper fills in the phone fields before UpdateAsync writes them together
            // with the names and email.
            bool confirmedByAdministrator = await profiles.SetByAdministratorAsync(user, request.Phone, request.PhoneConfirmed);
            user.Email = Clean(request.Email);
            // Identity refuses SetLockoutEndDateAsync when lockout is disabled, so this keeps the
            // lock step below working.
            user.LockoutEnabled = true;
            Ensure(await manager.UpdateAsync(user), localizer);

            if (confirmedByAdministrator)
            {
                Audit.Write(http, "phone_confirmed_by_administrator", true, user.UserName,
                    user.UserName, user.PhoneNumber);
            }

            // Locking sets MaxValue, an indefinite lock; unlocking clears the end with null,
            // matching the list endpoint's end > now test.
            Ensure(await manager.SetLockoutEndDateAsync(user, request.Locked ? DateTimeOffset.MaxValue : null), localizer);
            await SetRolesAsync(manager, user, request.Roles, localizer);
            await SetGroupsAsync(db, user.Id, request.GroupIds, ct);
            if (request.Locked)
            {
                // Sessions are revoked only when the account is being locked; unlocking or editing
                // leaves them alive.
                await RevokeSessionsAsync(db, user.Id, clock, ct);
            }
            return Results.NoContent();
        });

        users.MapPost("/{id:guid}/password", async (Guid id, SetPasswordRequest request, UserManager<AppUser> manager, CoreDbContext db, System.TimeProvider clock, IStringLocalizer localizer, CancellationToken ct) =>
        {
            AppUser user = await manager.FindByIdAsync(id.ToString()) ?? throw new NotFoundException("User", id);
            // Validators run before the old password is removed, so an invalid new password fails
            // while the old one is still in place rather than leaving the account without any.
            foreach (IPasswordValidator<AppUser> validator in manager.PasswordValidators)
            {
                Ensure(await validator.ValidateAsync(manager, user, request.Password ?? ""), localizer);
            }

            Ensure(await manager.RemovePasswordAsync(user), localizer);
            Ensure(await manager.AddPasswordAsync(user, request.Password ?? ""), localizer);
            // Revoking after the change means sessions opened with the old password cannot keep
            // renewing.
            await RevokeSessionsAsync(db, user.Id, clock, ct);
            return Results.NoContent();
        });
    }

    private static void MapGroups(RouteGroupBuilder groups)
    {
        groups.MapGet("/", async (CoreDbContext db, CancellationToken ct) =>
        {
            // Higher priority first, then by name for equal priorities.
            List<UserGroup> list = await db.UserGroups.AsNoTracking().OrderByDescending(g => g.Priority).ThenBy(g => g.Name).ToListAsync(ct);
            // All memberships are read once and split per group in memory.
            List<UserGroupMember> members = await db.UserGroupMembers.AsNoTracking().ToListAsync(ct);
            return list.Select(g => new UserGroupDto(g.Id, g.Name, g.Description, g.Priority,
                members.Where(m => m.GroupId == g.Id).Select(m => m.UserId).ToList())).ToList();
        });

        groups.MapPost("/", async (SaveUserGroupRequest request, CoreDbContext db, CancellationToken ct) =>
        {
            // The name is validated here so the initializer gets a non-empty value; ApplyAsync
            // checks it again with the length and uniqueness rules.
            var group = new UserGroup { Name = Guard.NotEmpty(request.Name, nameof(request.Name)) };
            // ApplyAsync runs before Add, and its uniqueness check excludes group.Id as the new
            // object holds it at that moment.
            await ApplyAsync(db, group, request, ct);
            db.UserGroups.Add(group);
            // SetMembersAsync only stages membership changes; it does not call SaveChangesAsync
            // itself.
            await SetMembersAsync(db, group.Id, request.MemberIds, ct);
            return Results.Ok(new CreatedResponse(group.Id));
        });

        groups.MapPut("/{id:guid}", async (Guid id, SaveUserGroupRequest request, CoreDbContext db, CancellationToken ct) =>
        {
            // FindAsync returns a tracked entity, so the changes ApplyAsync makes are tracked by
            // the context.
            UserGroup group = await db.UserGroups.FindAsync([id], ct) ?? throw new NotFoundException(nameof(UserGroup), id);
            await ApplyAsync(db, group, request, ct);
            await SetMembersAsync(db, group.Id, request.MemberIds, ct);
            return Results.NoContent();
        });

        groups.MapDelete("/{id:guid}", async (Guid id, CoreDbContext db, CancellationToken ct) =>
        {
            // Deletes in the database without loading the group; an unknown id affects zero rows
            // and still returns 204.
            await db.UserGroups.Where(g => g.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });
    }

    private static async Task ApplyAsync(CoreDbContext db, UserGroup group, SaveUserGroupRequest request, CancellationToken ct)
    {
        string name = Guard.NotEmpty(request.Name, nameof(request.Name));
        // 100 characters pass, 101 throw.
        if (name.Length > 100)
        {
            throw new DomainException("group_name_too_long", 100);
        }

        // The group itself is excluded, so saving a group under its own name passes; comparison
        // follows the database collation.
        bool taken = await db.UserGroups.AnyAsync(g => g.Name == name && g.Id != group.Id, ct);
        if (taken)
        {
            throw new DomainException("group_name_taken", name);
        }

        group.Name = name;
        // A blank or whitespace-only description is stored as null.
        group.Description = Clean(request.Description);
        group.Priority = request.Priority;
    }

    // Zestaw zastępuje istniejący. Wczytujemy aktualny i porównujemy zbiory
    // zamiast pstrykać z marszu — żeby PK (GroupId, UserId) nie zderzyła się
    // z faktycznym stanem bazy przy ponownym zapisie. Dopisujemy wyłącznie
    // użytkowników, którzy istnieją.
    private static async Task SetMembersAsync(CoreDbContext db, Guid groupId, IEnumerable<Guid> userIds, CancellationToken ct)
    {
        // A null list becomes an empty set, which removes every member; duplicate ids collapse.
        HashSet<Guid> wanted = (userIds ?? []).ToHashSet();
        // Ids that match no user are dropped without an error.
        var existingUsers = await db.Users.Where(u => wanted.Contains(u.Id)).Select(u => u.Id).ToListAsync(ct);
        var current = await db.UserGroupMembers.Where(m => m.GroupId == groupId).ToListAsync(ct);

        // E.g. current {A, B}, wanted {B, C} with C an existing user: A is removed, C added, B
        // left alone.
        db.UserGroupMembers.RemoveRange(current.Where(m => !wanted.Contains(m.UserId)));
        db.UserGroupMembers.AddRange(existingUsers
            .Where(u => current.All(m => m.UserId != u))
            .Select(u => new UserGroupMember { GroupId = groupId, UserId = u }));
    }

    // To samo od strony użytkownika: wczytany stan porównujemy z żądanym
    // i dopiero brakujące dopisujemy. Tu zapis jest natychmiastowy.
    private static async Task SetGroupsAsync(CoreDbContext db, Guid userId, IEnumerable<Guid> groupIds, CancellationToken ct)
    {
        // A null list becomes an empty set, which removes the user from every group.
        HashSet<Guid> wanted = (groupIds ?? []).ToHashSet();
        // Ids that match no group are dropped without an error.
        var existingGroups = await db.UserGroups.Where(g => wanted.Contains(g.Id)).Select(g => g.Id).ToListAsync(ct);
        var current = await db.UserGroupMembers.Where(m => m.UserId == userId).ToListAsync(ct);

        db.UserGroupMembers.RemoveRange(current.Where(m => !wanted.Contains(m.GroupId)));
        db.UserGroupMembers.AddRange(existingGroups
            .Where(g => current.All(m => m.GroupId != g))
            .Select(g => new UserGroupMember { GroupId = g, UserId = userId }));

        // Saving here also writes any other changes already pending in this context.
        await db.SaveChangesAsync(ct);
    }

    // Tworzenie roli należy do Identity, jej przypisanie do użytkownika już do nas.
    private static async Task SetRolesAsync(UserManager<AppUser> manager, AppUser user, IEnumerable<string> roles, IStringLocalizer localizer)
    {
        // Role names are compared case-insensitively, so "admin" and "Admin" collapse to the first
        // given.
        List<string> wanted = (roles ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        IList<string> current = await manager.GetRolesAsync(user);
        // E.g. current [Admin], wanted [admin, Staff]: nothing is removed and only Staff is added.
        List<string> remove = current.Where(r => !wanted.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
        List<string> add = wanted.Where(r => !current.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
        if (remove.Count > 0)
        {
            // Removal runs before addition, and each step throws on failure through Ensure.
            Ensure(await manager.RemoveFromRolesAsync(user, remove), localizer);
        }

        if (add.Count > 0)
        {
            Ensure(await manager.AddToRolesAsync(user, add), localizer);
        }
    }

    // Wylogowanie = odwołanie WSZYSTKICH aktywnych refresh tokenów. Bez tego
    // zmiana hasła czy zablokowanie konta nie odbierze sesji, która już trwa.
    private static async Task RevokeSessionsAsync(CoreDbContext db, Guid userId, System.TimeProvider clock, CancellationToken ct)
    {
        // One timestamp is taken, so every token revoked in this call gets the same RevokedAt.
        DateTimeOffset now = clock.GetUtcNow();

        // The bulk update runs in the database without the change tracker; tokens already revoked
        // keep their earlier RevokedAt.
        await db.RefreshTokens
            .Where(t => t.UserId == userId && t.RevokedAt == null)
            .ExecuteUpdateAsync(t => t.SetProperty(x => x.RevokedAt, now), ct);
    }

    // Tłumaczony fragment: nazwa reguły trafia do klucza komunikatu (Error.identity.PasswordRequiresDigit).
    internal static void Ensure(IdentityResult result, IStringLocalizer localizer)
    {
        // A successful result returns without building any messages.
        if (result.Succeeded)
        {
            return;
        }

        throw new ValidationException(result.Errors.Select(e =>
        {
            // The key is built from the Identity error code; when no translation exists,
            // Identity's own description is used instead.
            LocalizedString text = localizer["Error.identity." + e.Code];
            // Checks run in order: a Password prefix maps to Password, then UserName, Email and
            // Role substrings; e.g. DuplicateUserName maps to UserName, unmatched codes to an
            // empty field.
            string field = e.Code.StartsWith("Password", StringComparison.Ordinal)
                ? nameof(CreateUserRequest.Password)
                : e.Code.Contains("UserName", StringComparison.Ordinal) ? nameof(CreateUserRequest.UserName)
                : e.Code.Contains("Email", StringComparison.Ordinal) ? nameof(CreateUserRequest.Email)
                : e.Code.Contains("Role", StringComparison.Ordinal) ? nameof(CreateUserRequest.Roles) : "";
            return new ValidationFailure(field, text.ResourceNotFound ? e.Description : text.Value);
        }));
    }

    private static string? Clean(string? value)
    {
        // Whitespace-only input becomes null, and "  x  " becomes "x".
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return null;
    }
}
