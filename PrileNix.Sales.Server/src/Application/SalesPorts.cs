/*
 * Adapts sales orders to cross-module contracts. SalesOrderLookup reads orders without change
 * tracking, either as full DTOs built by SalesPlugin.ToDtosAsync or as one snapshot joined with
 * its customer. SalesOrderGateway reads that snapshot first. It uses the snapshot's status or
 * point of sale to decide whether and how to call SalesOrderService, so confirm and cancel do
 * nothing for unknown orders.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class SalesOrderLookup(SalesDbContext db,
    IProductCatalog products, IStockQuery stock) : ISalesOrderLookup
{
    /// <summary>
    /// Ids are matched with Contains, so unknown ids are simply absent from the result. Split query
    /// loads lines, shipments and history in separate queries rather than one multiplied join.
    /// </summary>
    public async Task<IReadOnlyList<SalesOrderDto>> GetDetailsAsync(
        IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken = default)
        => await SalesPlugin.ToDtosAsync(await db.Orders.AsNoTracking()
               .Include(o => o.Lines).Include(o => o.Shipments).Include(o => o.History)
               .AsSplitQuery().Where(o => orderIds.Contains(o.Id))
               .ToListAsync(cancellationToken), db, products, stock, cancellationToken);

    /// <summary>
    /// This is an inner join, so an order whose customer row is missing yields null, like an
    /// unknown id. The name and tax id stored on the order win, and the customer's values fill in
    /// only when those are null.
    /// </summary>
    public Task<SalesOrderSnapshot?> GetAsync(Guid orderId, CancellationToken cancellationToken = default)
        => db.Orders.AsNoTracking().Join(db.Customers.AsNoTracking(),
                o => o.CustomerId, c => c.Id, (o, c) => new { o, c })
            .Where(x => x.o.Id == orderId)
            .Select(x => new SalesOrderSnapshot(
                x.o.Id, x.o.Number, x.o.CustomerId, x.o.CustomerName ?? x.c.Name, x.o.CustomerTaxId ?? x.c.TaxId,
                x.o.Status, x.o.GrossTotal, x.o.PointOfSaleId) { Currency = x.o.Currency })
            .SingleOrDefaultAsync(cancellationToken);
}

/// <summary>The <see cref="ISalesOrderGateway"/>: it delegates to <see cref="SalesOrderService"/>
/// and adds a draft snapshot, invoicing an order, and a guarded cancel.</summary>
internal sealed class SalesOrderGateway(SalesOrderService orders, ISalesOrderLookup lookup) : ISalesOrderGateway
{
    public async Task<SalesOrderSnapshot> CreateDraftAsync(CreateSalesOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        var order = await orders.CreateAsync(request, cancellationToken);
        // Unlike GetAsync, a null customer name becomes an empty string here rather than the
        // customer's name.
        return new SalesOrderSnapshot(order.Id, order.Number, order.CustomerId, order.CustomerName ?? "",
            order.CustomerTaxId, order.Status, order.GrossTotal, order.PointOfSaleId) { Currency = order.Currency };
    }

    public async Task ConfirmAsync(Guid orderId, bool allowCreditOverride = false,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await lookup.GetAsync(orderId, cancellationToken);
        // An unknown order (null snapshot) or any status other than Draft skips confirmation
        // without error.
        if (snapshot?.Status == SalesOrderStatus.Draft)
            await orders.ConfirmAsync(orderId, cancellationToken, allowCreditOverride, null);
    }

    public async Task<IssuedSalesDocument> InvoiceAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        var snapshot = await lookup.GetAsync(orderId, cancellationToken)
            ?? throw new NotFoundException("SalesOrder", orderId);
        // The document's point of sale comes from the snapshot, so the lookup must succeed first.
        var doc = await orders.InvoiceAsync(orderId, cancellationToken, new IssueDocumentRequest
        {
            Type = SalesDocumentType.Invoice,
            PointOfSaleId = snapshot.PointOfSaleId
        }, true);
        return new IssuedSalesDocument(doc.Id, doc.Number, doc.NetTotal, doc.GrossTotal);
    }

    public async Task CancelIfOpenAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        var snapshot = await lookup.GetAsync(orderId, cancellationToken);
        // Only Draft and Confirmed orders are cancelled; any other status or an unknown id returns
        // quietly.
        if (snapshot?.Status is SalesOrderStatus.Draft or SalesOrderStatus.Confirmed)
            await orders.CancelAsync(orderId, cancellationToken);
    }
}
