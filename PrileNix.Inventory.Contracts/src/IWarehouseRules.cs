namespace PrileNix.Inventory.Contracts;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Warehouse authorization and assignment rule contract.</summary>
public interface IWarehouseRules
{
    /// <summary>Checks that the supplied warehouse is visible to the current user.</summary>
    Task EnsureUserAsync(Guid warehouseId, CancellationToken cancellationToken = default);

    /// <summary>Returns warehouses visible to the current user.</summary>
    Task<IReadOnlySet<Guid>> UsableAsync(CancellationToken cancellationToken = default);

    /// <summary>Ensures none of the supplied warehouses is already owned by another user.</summary>
    Task EnsureNewAsync(IReadOnlyCollection<Guid> warehouseIds, CancellationToken cancellationToken = default);
}
