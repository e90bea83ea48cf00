/*
 * Answers inventory-side lookups from the sales database. Points of sale act as cost centers,
 * labelled "code – name", and orders are found by their number. Every query is read-only and runs
 * without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class InventoryLinks(SalesDbContext db) : IInternalDocumentLinks
{
    /// <summary>
    /// Returns null when no point of sale has this id. Unlike the list below, this lookup doesn't
    /// filter on IsActive, so an inactive point of sale still resolves by id.
    /// </summary>
    public async Task<string?> CostCenterNameAsync(Guid id, CancellationToken cancellationToken = default) => await db.PointsOfSale
        .AsNoTracking().Where(p => p.Id == id).Select(p => p.Code + " – " + p.Name).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Only active points of sale are offered, sorted by code.
    /// </summary>
    public async Task<IReadOnlyList<InternalLinkOption>> CostCentersAsync(CancellationToken cancellationToken = default) => await db.PointsOfSale
        .AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.Code).Select(p => new InternalLinkOption(p.Id, p.Code + " – " + p.Name)).ToListAsync(cancellationToken);

    public async Task<InternalLinkOption?> FindOrderAsync(string number, CancellationToken cancellationToken = default)
    {
        // Both sides are upper-cased and the input is trimmed, so " so-1 " matches SO-1. When
        // several orders match, the first row returned wins; when none match, the result is null.
        var wanted = number.Trim().ToUpper();
        return await db.Orders.AsNoTracking()
            .Where(o => o.Number.ToUpper() == wanted)
            .Select(o => new InternalLinkOption(o.Id, o.Number))
            .FirstOrDefaultAsync(cancellationToken);
    }
}
