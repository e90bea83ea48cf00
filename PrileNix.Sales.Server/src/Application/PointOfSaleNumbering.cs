using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// Точки продаж как зоны нумерации документов: код и название каждой точки
/// в порядке сортировки, затем по коду.
internal sealed class PointOfSaleNumbering(SalesDbContext db) : INumberingScopeSource
{
    public NumberingScope Scope => NumberingScope.PointOfSale;

    /// <summary>
    /// Sorted by Order, then by Code, so points with the same Order value always come out in a
    /// fixed sequence. With no points, the list is empty.
    /// </summary>
    public async Task<IReadOnlyList<DocumentScope>> GetAsync(
        CancellationToken cancellationToken = default) =>
        await db.PointsOfSale.AsNoTracking()
            .OrderBy(p => p.Order).ThenBy(p => p.Code)
            .Select(p => new DocumentScope(p.Code, p.Name))
            .ToListAsync(cancellationToken);
}
