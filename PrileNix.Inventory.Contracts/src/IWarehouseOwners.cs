namespace PrileNix.Inventory.Contracts;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Warehouse ownership contract.</summary>
public interface IWarehouseOwners
{
    /// <summary>Returns visible warehouses; null owner means everyone.</summary>
    Task<IReadOnlyList<WarehouseOwner>> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns owned warehouse identifiers by the current user.</summary>
    Task<IReadOnlySet<Guid>> OfUserAsync(CancellationToken cancellationToken = default);
    /// <summary>Assigns a warehouse to a user.</summary>
    Task AssignAsync(Guid warehouseId, Guid ownerId, CancellationToken cancellationToken = default);
}
