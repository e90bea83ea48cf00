using PrileNix.Contracts.Documents;

namespace PrileNix.Sales.Contracts;

// Hooks other plugins implement and Sales calls (each registration may be absent).

/// <summary>Open receivables of a customer held outside the orders (counted against the credit limit).</summary>
public interface ICustomerExposure
{
    Task<decimal> GetOpenAmountAsync(Guid customerId, CancellationToken cancellationToken = default);
}

/// <summary>Payments a module holds for an order.</summary>
public interface IOrderPaymentsInfo
{
    Task<IReadOnlyList<OrderPaymentInfo>> GetAsync(Guid orderId, CancellationToken cancellationToken = default);
}

/// <summary>Payment state of documents as a payments module keeps it.</summary>
public interface IDocumentPaymentSource
{
    Task<IReadOnlyDictionary<Guid, DocumentPaymentState>> GetAsync(IReadOnlyCollection<Guid> documentIds, CancellationToken cancellationToken = default);
}

/// <summary>
/// Marker: a registered, available implementation means another module keeps the payments, so
/// Sales stops recording them itself.
/// </summary>
public interface ISalesPaymentSupport;

/// <summary>Notices that stop or accompany cancelling or deleting a sales document.</summary>
public interface ISalesDocumentCancelGuard
{
    Task<IReadOnlyList<DeleteNotice>> CheckAsync(SalesDocumentCancellation document, CancellationToken cancellationToken = default);
}

/// <summary>Notices that stop or accompany deleting an order.</summary>
public interface ISalesOrderDeleteGuard
{
    Task<IReadOnlyList<DeleteNotice>> CheckAsync(SalesOrderDeletion order, CancellationToken cancellationToken = default);
}

/// <summary>KSeF numbers of accepted documents; documents without one get no entry.</summary>
public interface ISalesKsefNumbers
{
    Task<IReadOnlyDictionary<Guid, string>> AcceptedAsync(IReadOnlyCollection<Guid> documentIds, CancellationToken cancellationToken = default);
}

/// <summary>Whether a portal account may see its customer's documents; every provider must allow it.</summary>
public interface IPortalDocumentAccess
{
    Task<bool> CanSeeDocumentsAsync(Guid accountId, Guid customerId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A price provider (price lists, contracts). Higher Priority is asked first; it returns prices
/// only for the products it names, keyed by product id.
/// </summary>
public interface ISalesPriceSource
{
    int Priority { get; }
    Task<IReadOnlyDictionary<Guid, SalesPrice>> GetAsync(PriceQuery query, IReadOnlyDictionary<Guid, decimal> catalogNetPrices, CancellationToken cancellationToken = default);
}
