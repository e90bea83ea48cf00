/*
 * Supplies stock movement print data from the inventory database, and rounds quantity times price
 * to two decimals with halves going away from zero, so 3 × 0.835 = 2.505 becomes 2.51.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Printing;

/// <summary>
/// Provider tisku pro <see cref="StockMovement"/> nad <see cref="InventoryDbContext"/>.
/// </summary>
internal sealed partial class StockMovementPrintProvider(
    InventoryDbContext db,
    IProductCatalog products,
    IReferenceData dictionaries,
    IStringLocalizer localizer) : IPrintDataProvider
{
    /// <summary>
    /// Returns the id of the movement with the newest CreatedAt, or null when there are none; the
    /// read-only query is untracked.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.StockMovements.AsNoTracking()
            .OrderByDescending(m => m.CreatedAt)
            .Select(m => (Guid?)m.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>Součin množství a ceny, zaokrouhlený na halíře.</summary>
    private static decimal Value(decimal quantity, decimal price) =>
        Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
}
