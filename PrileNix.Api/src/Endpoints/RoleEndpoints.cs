/*
 * Registers the admin endpoints for managing roles: a permission catalog filtered by plugin
 * availability, a role list with each role's sorted permissions, role creation, and replacement of
 * a role's permissions. Creation and update both go through SetPermissionsAsync, which changes
 * only permissions named in the catalog, so rows outside the catalog survive every save. An update
 * refuses the role named "Administrator" and, after the changes are staged, invalidates the
 * permission service entry for that role name.
 */
using System.Security.Claims;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Security;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Rollide haldus: õiguste kataloog, rollide loetelu, rolli loomine ning
/// rolli õiguste salvestamine. Administrator on sisseehitatud roll — tema
/// õigusi ei saa muuta.
/// </summary>
public static class RoleEndpoints
{
    /// <summary>
    /// Registreerib rollihalduse lõpp-punktid grupi <c>/admin</c> alla,
    /// nõudes õigust <c>core.roles.manage</c>.
    /// </summary>
    public static void MapRoleEndpoints(this IEndpointRouteBuilder api)
    {
        // Every route mapped on this group inherits the core.roles.manage requirement.
        var admin = api.MapGroup("/admin").WithTags("Roles").RequirePermission("core.roles.manage");

        // Kõik õigused (kataloog), filtreeritud pluginate saadavuse järgi:
        // paigaldamata plugina pakutavaid õigusi ei näidata (vt PluginAvailability)
        admin.MapGet("/permissions", (PermissionCatalog catalog, PluginAvailability availability) =>
            availability.Filter(catalog.All)
                .Select(p => new PermissionInfo(p.Name, p.DisplayNameKey, p.GroupKey))
                .ToList());

        admin.MapGet("/roles", async (CoreDbContext db, CancellationToken ct) =>
        {
            // Roles and all permission rows are read in two queries and matched in memory. A role
            // with no rows gets an empty list, and a null name becomes "".
            var roles = await db.Roles.AsNoTracking().OrderBy(r => r.Name!).ToListAsync(ct);
            var permissions = await db.RolePermissions.AsNoTracking().ToListAsync(ct);
            return roles.Select(r => new RoleInfo(r.Id, r.Name ?? "",
                permissions.Where(p => p.RoleId == r.Id).Select(p => p.Permission).Order().ToList())).ToList();
        });

        admin.MapPost("/roles", async (SaveRoleRequest request, RoleManager<AppRole> roles, CoreDbContext db,
            PermissionCatalog catalog, CancellationToken ct) =>
        {
            // The name is checked by Guard.NotEmpty before the role reaches RoleManager.
            var role = new AppRole { Id = Guid.CreateVersion7(), Name = Guard.NotEmpty(request.Name, nameof(request.Name)) };
            var result = await roles.CreateAsync(role);
            // Every failed IdentityResult is reported as "duplicate", whatever its actual errors.
            if (!result.Succeeded) throw new DomainException("duplicate");
            // Permissions are set only after creation succeeds, so the new role id already exists.
            await SetPermissionsAsync(db, role.Id, request.Permissions, catalog, ct);
            return Results.Ok(new CreatedResponse(role.Id));
        });

        admin.MapPut("/roles/{id:guid}", async (Guid id, SaveRoleRequest request, RoleManager<AppRole> roles,
            CoreDbContext db, PermissionCatalog catalog, PermissionService permissions, CancellationToken ct) =>
        {
            var role = await roles.FindByIdAsync(id.ToString()) ?? throw new NotFoundException("Role", id);
            // The built-in check is an exact string comparison on the stored name.
            if (role.Name == "Administrator") throw new DomainException("role_is_builtin");
            await SetPermissionsAsync(db, role.Id, request.Permissions, catalog, ct);
            permissions.Invalidate(role.Name);
            return Results.NoContent();
        });
    }

    // Asendab rolli kataloogis olevad õigused soovitutega: tundmatud soovitud
    // õigused jäetakse vahele, kataloogiväliseid olemasolevaid ei puudutata
    private static async Task SetPermissionsAsync(CoreDbContext db, Guid roleId, IEnumerable<string> requested,
        PermissionCatalog catalog, CancellationToken ct)
    {
        // A null list counts as empty, names missing from the catalog are dropped, and the set
        // removes duplicates. For example, ["a","a","x"] with catalog {a,b} gives wanted {a}.
        var wanted = (requested ?? []).Where(catalog.Names.Contains)
            .ToHashSet(StringComparer.Ordinal);

        var current = await db.RolePermissions.Where(p => p.RoleId == roleId).ToListAsync(ct);
        // For example, current {a,b,z} with z outside the catalog and wanted {a} removes b, keeps
        // a and z, and adds nothing.
        db.RolePermissions.RemoveRange(current.Where(p => catalog.Names.Contains(p.Permission) && !wanted.Contains(p.Permission)));
        var present = current.Select(p => p.Permission).ToHashSet(StringComparer.Ordinal);
        db.RolePermissions.AddRange(wanted.Where(p => !present.Contains(p)).Select(p => new RolePermission { RoleId = roleId, Permission = p }));
    }
}
