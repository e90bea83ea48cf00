/*
 * Picks the first injected owner source that counts as available; with no availability service,
 * every source counts. With no available source, every check passes and the owner and usable lists
 * come back as null, meaning unrestricted. A user without the any-warehouse permission claim is
 * limited to the set the source returns for them. New warehouses must belong to an active owner.
 * Errors name warehouses by their codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// The ownership rules of the warehouses: a new warehouse needs an active owner, and a user
/// without the any-warehouse permission is tied to the warehouses they hold. An owner source of a
/// switched off plugin is not consulted.
/// </summary>
public sealed class WarehouseRules(InventoryDbContext db, IEnumerable<IWarehouseOwners> owners,
    IPluginAvailability? availability = null, IHttpContextAccessor? http = null) : IWarehouseRules
{
    /// <remarks> Another plugin can contribute ownership in its own store. </remarks>
    private IWarehouseOwners? Owners => owners.FirstOrDefault(o => availability?.IsAvailable(o) ?? true);

    /// <summary>
    /// Null means that no owner source is available, which is distinct from an empty list of
    /// owners.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseOwner>?> OwnersAsync(CancellationToken cancellationToken)
        => Owners is { } owners ? await owners.GetAsync(cancellationToken) : null;

    /// <summary>
    /// With no available source, the assignment is skipped and a completed task is returned.
    /// </summary>
    public Task AssignAsync(Guid warehouseId, Guid ownerId, CancellationToken cancellationToken)
        => Owners?.AssignAsync(warehouseId, ownerId, cancellationToken) ?? Task.CompletedTask;

    public async Task EnsureNewAsync(IReadOnlyCollection<Guid> warehouseIds,
        CancellationToken cancellationToken = default)
    {
        var owners = await OwnersAsync(cancellationToken);
        if (owners is null) return;

        // Stops at the first warehouse that no active owner holds. A warehouse held only by
        // inactive owners fails as well.
        foreach (var id in warehouseIds.Distinct())
        {
            if (owners.Any(o => o.IsActive && o.WarehouseIds.Contains(id))) continue;
            var name = await NamesAsync([id], cancellationToken);
            throw new DomainException("warehouse_without_owner", name);
        }
    }

    public async Task EnsureUserAsync(Guid warehouseId, CancellationToken cancellationToken = default)
    {
        var limit = await LimitAsync(cancellationToken);
        // A null limit means no restriction: there is no source, no HTTP context or user, or the
        // user holds the any-warehouse permission.
        if (limit is null || limit.Contains(warehouseId)) return;

        // An empty limit means the user is tied to no warehouse at all.
        if (limit.Count == 0)
            throw new DomainException("warehouse_user_without_owner");

        var name = await NamesAsync([warehouseId], cancellationToken);
        var owned = await NamesAsync(limit, cancellationToken);
        throw new DomainException("warehouse_not_of_current_owner", name, owned);
    }

    public async Task<IReadOnlySet<Guid>?> UsableAsync(CancellationToken cancellationToken = default)
    {
        var owners = await OwnersAsync(cancellationToken);
        if (owners is null) return null;

        // Intersects the warehouses of active owners with the user's limit. For example, active
        // owners hold {A,B,C} and the user's limit is {B,D}, which gives {B}. D drops out because
        // no active owner holds it.
        var owned = owners.Where(o => o.IsActive).SelectMany(o => o.WarehouseIds).ToHashSet();
        var limit = await LimitAsync(cancellationToken);
        if (limit is not null) owned.IntersectWith(limit);
        return owned;
    }

    /// <summary> A current user's grant: where they are, through the plugin that holds it. </summary>
    private async Task<IReadOnlySet<Guid>?> LimitAsync(CancellationToken cancellationToken)
    {
        // Outside a request there is no HttpContext, so calls made there get no limit.
        if (Owners is { } owners && http?.HttpContext?.User is { } principal
            && !principal.HasClaim("permission", "inventory.any_warehouse"))
            return await owners.OfUserAsync(cancellationToken);

        return null;
    }

    private async Task<string> NamesAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // Ids that match no warehouse are left out. The codes are sorted and joined, for example
        // "MAIN, NORTH".
        var names = await db.Warehouses.AsNoTracking()
            .Where(w => ids.Contains(w.Id))
            .OrderBy(w => w.Code)
            .Select(w => w.Code)
            .ToListAsync(cancellationToken);

        return string.Join(", ", names);
    }
}
