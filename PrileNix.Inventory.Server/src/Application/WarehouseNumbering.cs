using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// The numbering schemes fork out per warehouse: every place is also a scope of its own,
/// addressed by its code.
/// </summary>
internal sealed class WarehouseNumbering(InventoryDbContext db) : INumberingScopeSource
{
    public NumberingScope Scope => NumberingScope.Warehouse;

    /// <summary>
    /// Every warehouse is a scope, inactive ones included, keyed by its code, so codes must stay
    /// unique. Ordered by code for a stable list.
    /// </summary>
    public async Task<IReadOnlyList<DocumentScope>> GetAsync(CancellationToken cancellationToken = default)
        => await db.Warehouses.AsNoTracking()
            .OrderBy(w => w.Code)
            .Select(w => new DocumentScope(w.Code, w.Name))
            .ToListAsync(cancellationToken);
}
