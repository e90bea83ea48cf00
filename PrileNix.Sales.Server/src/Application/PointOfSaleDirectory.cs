/*
 * Reads points of sale from the sales database without change tracking, either as ordered display
 * snapshots or as the ids one user is linked to.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class PointOfSaleDirectory(SalesDbContext db) : IPointOfSaleDirectory
{
    /// <summary>
    /// Rows are sorted by Order, then Code; when UseCompanyAddress is set, the four address fields
    /// come back null instead of the stored values.
    /// </summary>
    public async Task<IReadOnlyList<PointOfSaleSnapshot>> GetAllAsync(CancellationToken cancellationToken = default)
        => await db.PointsOfSale.AsNoTracking().OrderBy(p => p.Order).ThenBy(p => p.Code)
            .Select(p => new PointOfSaleSnapshot(p.Id, p.Code, p.Name, p.IsActive)
            {
                Street = p.UseCompanyAddress ? null : p.Street,
                PostalCode = p.UseCompanyAddress ? null : p.PostalCode,
                City = p.UseCompanyAddress ? null : p.City,
                Country = p.UseCompanyAddress ? null : p.Country,
                WarehouseId = p.WarehouseId
            })
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Only active points with a user link matching userId are returned, so an unknown user gives
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetIdsForUserAsync(Guid userId, CancellationToken cancellationToken = default)
        => await db.PointsOfSale.AsNoTracking()
            .Where(p => p.IsActive && p.Users.Any(u => u.UserId == userId))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);
}
