/*
 * Finds orders whose number or customer name matches the query pattern and returns the newest ones
 * as search hits linking to each order.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

public sealed class OrderSearch(SalesDbContext db) : ISearchProvider
{
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        // The inner join drops orders lacking a matching customer row; sorting by creation date
        // before Take keeps only the newest orders.
        var rows = await db.Orders.AsNoTracking()
            .Join(db.Customers.AsNoTracking(), o => o.CustomerId, c => c.Id, (o, c) => new { o, c })
            .Where(x => EF.Functions.ILike(x.o.Number, query.Contains, "\\")
                        || EF.Functions.ILike(x.c.Name, query.Contains, "\\"))
            .OrderByDescending(x => x.o.CreatedAt)
            .Select(x => new { x.o.Id, x.o.Number, Customer = x.c.Name, x.o.Status })
            .Take(query.Limit)
            .ToListAsync(cancellationToken);
        return rows.Select(o => new SearchHit(o.Number, o.Customer, $"sales/orders/{o.Id}")).ToList();
    }
}
