using PrileNix.Contracts.Documents;

namespace PrileNix.Sales.Contracts;

// Services the Sales plugin offers to other plugins (and to its own tools). Each member follows
// the Sales server class that implements it.

/// <summary>Read-only customer data for other modules.</summary>
public interface ICustomerLookup
{
    Task<IReadOnlyDictionary<string, string>> GetCustomFieldsAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DeliveryAddressDto>> GetDeliveryAddressesAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<string?> GetGroupNameAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<CustomerContactInfo?> GetContactAsync(Guid customerId, CancellationToken cancellationToken = default);
    /// <summary>Snapshots of the known ids; unknown ids get no entry.</summary>
    Task<IReadOnlyDictionary<Guid, CustomerSnapshot>> GetAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
}

/// <summary>Finding and creating customers from outside data (KSeF, registers, imports).</summary>
public interface ICustomerRegistry
{
    Task<IReadOnlyList<Guid>> FindByCustomFieldsAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default);
    Task SetCustomFieldsAsync(Guid customerId, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default);
    /// <summary>Matches keyed by the tax id's digits; tax ids with no match get no entry.</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<CustomerTaxIdMatch>>> FindByTaxIdsAsync(IEnumerable<string> taxIds, CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(NewCustomerData data, CancellationToken cancellationToken = default);
    Task CompleteContactAsync(Guid customerId, string? email, string? phone, string? contactName, CancellationToken cancellationToken = default);
    Task AddRolesAsync(Guid customerId, CustomerRoles roles, CancellationToken cancellationToken = default);
    Task<Guid?> FindPrivateByEmailAsync(string email, CancellationToken cancellationToken = default);
    Task<Guid> EnsureDeliveryAddressAsync(Guid customerId, NewDeliveryAddress address, CancellationToken cancellationToken = default);
}

/// <summary>Credit limit of a customer against its current exposure.</summary>
public interface ICustomerCredit
{
    Task<CustomerCreditState> GetAsync(Guid customerId, CancellationToken cancellationToken = default);
}

/// <summary>Portal accounts of customers, for modules that bring customers in (online orders).</summary>
public interface ICustomerPortal
{
    Task<Guid> MatchOrCreateCustomerAsync(OnlineContact contact, CancellationToken cancellationToken = default);
    Task EnsureAccountAsync(Guid customerId, string email, CancellationToken cancellationToken = default);
    Task RequireActiveAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PortalAccountDto>> AccountsOfAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<Guid> InviteAsync(Guid customerId, string email, string? language, string? returnPath, CancellationToken cancellationToken = default);
    Task SetAccountActiveAsync(Guid customerId, Guid accountId, bool isActive, CancellationToken cancellationToken = default);
}

/// <summary>Line prices for a customer: the catalogue price or the active price sources.</summary>
public interface ICustomerPrices
{
    /// <summary>Whether any price source is available.</summary>
    bool HasSources { get; }
    Task<IReadOnlyDictionary<Guid, CustomerPrice>> GetAsync(Guid customerId, IReadOnlyCollection<Guid> productIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<Guid, SalesPrice>> GetLinePricesAsync(PriceQuery query, CancellationToken cancellationToken = default);
}

/// <summary>Points of sale as other modules see them.</summary>
public interface IPointOfSaleDirectory
{
    Task<IReadOnlyList<PointOfSaleSnapshot>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Guid>> GetIdsForUserAsync(Guid userId, CancellationToken cancellationToken = default);
}

/// <summary>The point of sale a document is issued at.</summary>
public interface IDocumentPoints
{
    Task<PointOfSaleSnapshot> RequireAsync(Guid? requested, Guid? warehouseId, bool preferWarehouse, CancellationToken cancellationToken);
}

/// <summary>Issues a receipt or an invoice in one step.</summary>
public interface IDirectSales
{
    Task<IssuedSalesDocument> IssueAsync(DirectSaleRequest request, DirectSaleOptions? options = null, CancellationToken cancellationToken = default);
}

/// <summary>Issues service documents for other modules.</summary>
public interface ISalesDocumentIssuer
{
    Task<IssuedSalesDocument> IssueServiceAsync(ServiceDocumentRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Reads issued sales documents.</summary>
public interface ISalesDocumentReader
{
    Task<IReadOnlyList<BuyerDocumentDto>> ListForCustomerAsync(Guid customerId, DateTimeOffset? from, int take, CancellationToken cancellationToken = default);
    Task<SalesDocumentDetailDto> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<SalesDocumentDetailDto> GetAsync(Guid id, bool withCancelled, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SalesDocumentHeader>> ListAsync(DateTimeOffset from, IReadOnlyCollection<SalesDocumentType> types, CancellationToken cancellationToken = default);
}

/// <summary>Flags other modules (KSeF, fiscal printer) set on a document.</summary>
public interface ISalesDocumentFlags
{
    Task ExcludeFromKsefAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task MarkToReceiptAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task RecordFiscalReceiptAsync(Guid documentId, string fiscalNumber, string printerUniqueNumber, CancellationToken cancellationToken = default);
}

/// <summary>Creates customers and documents read from another system (KSeF import).</summary>
public interface ISalesImport
{
    Task<Guid> CreateCustomerGroupAsync(ImportedCustomerGroup group, CancellationToken cancellationToken = default);
    Task<Guid> CreateCustomerAsync(ImportedCustomer data, CancellationToken cancellationToken = default);
    Task<bool> HasCustomersAsync(CancellationToken cancellationToken = default);
    Task<Guid> CreateArchiveDocumentAsync(ImportedDocument document, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, SalesDocumentLinkDto>> ExistingByKsefAsync(IReadOnlyCollection<string> ksefNumbers, CancellationToken cancellationToken = default);
    Task<Guid> CreateDocumentAsync(ImportedDocument document, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, Guid>> ExistingDocumentsAsync(IReadOnlyCollection<string> numbers, CancellationToken cancellationToken = default);
}

/// <summary>Documents and customers a mail refers to.</summary>
public interface ISalesCorrespondence
{
    Task<IReadOnlyList<CorrespondenceTarget>> ByNumbersAsync(IReadOnlyCollection<string> numbers, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, IReadOnlyList<Guid>>> CustomersByEmailAsync(IReadOnlyCollection<string> emails, CancellationToken cancellationToken = default);
}

/// <summary>What open orders still need from a warehouse.</summary>
public interface ISalesDemand
{
    Task<IReadOnlyList<SalesShortage>> GetShortagesAsync(Guid warehouseId, CancellationToken cancellationToken = default);
}

/// <summary>Reads orders for other modules.</summary>
public interface ISalesOrderLookup
{
    Task<IReadOnlyList<SalesOrderDto>> GetDetailsAsync(IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken = default);
    Task<SalesOrderSnapshot?> GetAsync(Guid orderId, CancellationToken cancellationToken = default);
}

/// <summary>Drives an order from another module: draft, confirm, invoice, cancel.</summary>
public interface ISalesOrderGateway
{
    Task<SalesOrderSnapshot> CreateDraftAsync(CreateSalesOrderRequest request, CancellationToken cancellationToken = default);
    Task ConfirmAsync(Guid orderId, bool allowCreditOverride = false, CancellationToken cancellationToken = default);
    Task<IssuedSalesDocument> InvoiceAsync(Guid orderId, CancellationToken cancellationToken = default);
    Task CancelIfOpenAsync(Guid orderId, CancellationToken cancellationToken = default);
}

/// <summary>Shipping an order and closing it short.</summary>
public interface ISalesOrderShipping
{
    Task<OrderShipmentDto> GetAsync(Guid orderId, CancellationToken cancellationToken = default);
    Task<OrderShipmentResult> ShipAsync(Guid orderId, ShipSalesOrderRequest request, bool allowOver, CancellationToken cancellationToken = default);
    Task CloseShortAsync(Guid orderId, CloseOrderShortRequest request, CancellationToken cancellationToken = default);
    /// <summary>Active shortage reasons.</summary>
    Task<IReadOnlyList<ShortageReasonDto>> ReasonsAsync(CancellationToken cancellationToken = default);
}

/// <summary>Advance invoices for order payments (Finance, fiscal printer).</summary>
public interface IAdvanceInvoices
{
    Task<AdvancePreviewDto> PreviewAsync(Guid orderId, decimal amount, DateOnly receivedOn, CancellationToken cancellationToken = default);
    Task<IssuedAdvanceDocument> IssueAsync(AdvanceInvoiceRequest request, CancellationToken cancellationToken = default);
    Task<IssuedAdvanceDocument> CorrectAsync(Guid advanceInvoiceId, decimal refundedGross, DateOnly date, CancellationToken cancellationToken = default);
    Task<AdvanceSettlementDto> SettlementAsync(Guid orderId, IReadOnlyList<OrderPaymentInfo> payments, CancellationToken cancellationToken);
}

/// <summary>Corrects a Syvario document to zero.</summary>
public interface ISalesSyvarioCorrections
{
    Task<IssuedSalesDocument> CorrectToZeroAsync(SyvarioCorrectionRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Sales side of the VAT register.</summary>
public interface ISalesVatRegister
{
    Task<IReadOnlyList<SalesVatDocument>> ListAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
    Task<SalesVatDocument?> FindAsync(Guid documentId, CancellationToken cancellationToken = default);
}

/// <summary>Payments Sales kept itself, handed over once to a payments module.</summary>
public interface ISalesPaymentTransfer
{
    /// <summary>What is still to be taken over; null when there is nothing.</summary>
    Task<SalesPaymentTransfer?> PendingAsync(CancellationToken cancellationToken = default);
    Task MarkTransferredAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Payment state of documents. The Sales implementation exposes no members through this
/// contract yet; it is registered for the modules that ask for it.
/// </summary>
public interface IDocumentPaymentStatus;
