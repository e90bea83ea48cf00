/*
 * Issues a sales document straight at a point of sale, inside one unit of work. It first checks
 * the point, the warehouse, the buyer and recipient, and that any payment is made at the counter.
 * It then prepares the lines against the catalog, VAT and custom fields, and resolves dates,
 * rates, price basis and discount. Finally it numbers the document, builds it, issues the
 * non-service goods from stock and adds the document to the context. The issue day is resolved
 * before the lines and prices because both depend on it.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Inventory.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Vydá doklad rovnou na pokladně, bez předchozí objednávky: ověří místo, kupujícího a platbu,
/// doklad očísluje a zboží vydá ze skladu.
/// </summary>
public sealed class DirectSaleService
{
    private SalesDbContext _db;
    private IUnitOfWork _unitOfWork;
    private IStockReservationService _stock;
    private IProductCatalog _products;
    private INumberSequence _numbers;
    private IReferenceData _dictionaries;
    private IBusinessCalendar _calendar;
    private DocumentPoints _points;
    private ICustomFieldService _customFields;
    private SalesCalculation _calculation;
    private DocumentRates _rates;
    private LinePriceSources _priceSources;
    private TimeProvider _clock;
    private DocumentFlagRegistry? _flags;

    /// <summary>
    /// Stored in the StockReference together with the document id, so a stock movement can be
    /// traced back to the sales document that caused it.
    /// </summary>
    public const string ReferenceType = "SalesDocument";

    public DirectSaleService(
        SalesDbContext db,
        IUnitOfWork unitOfWork,
        IStockReservationService stock,
        IProductCatalog products,
        INumberSequence numbers,
        IReferenceData dictionaries,
        IBusinessCalendar calendar,
        DocumentPoints points,
        ICustomFieldService customFields,
        SalesCalculation calculation,
        DocumentRates rates,
        LinePriceSources priceSources,
        TimeProvider clock,
        DocumentFlagRegistry? flags = null)
    {
        _db = db;
        _unitOfWork = unitOfWork;
        _stock = stock;
        _products = products;
        _numbers = numbers;
        _dictionaries = dictionaries;
        _calendar = calendar;
        _points = points;
        _customFields = customFields;
        _calculation = calculation;
        _rates = rates;
        _priceSources = priceSources;
        _clock = clock;
        _flags = flags;
    }

    /// <summary>
    /// Convenience overload that always uses the regular stock issue, never the below-stock
    /// variant.
    /// </summary>
    public Task<SalesDocument> IssueAsync(DirectSaleRequest request,
        CancellationToken cancellationToken = default) =>
        IssueAsync(request, allowBelowStock: false, cancellationToken);

    /// <summary>
    /// All work runs inside the unit of work's delegate. Any DomainException thrown here aborts
    /// before the document is added to the context.
    /// </summary>
    public Task<SalesDocument> IssueAsync(DirectSaleRequest request, bool allowBelowStock,
        CancellationToken cancellationToken = default) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            // EnsureIssues then checks that this point may issue the requested document type.
            var point = await _points.RequireAsync(request.PointOfSaleId, request.WarehouseId,
                false, ct);
            point.EnsureIssues(request.Type);
            // Flags are checked only when a registry was injected. Without one, any request flags
            // are accepted as they are.
            _flags?.EnsureAllowed(request.Flags, request.Type);
            // Falls back to the point's own warehouse. An explicitly requested warehouse must
            // still belong to the point.
            var warehouseId = request.WarehouseId ?? point.WarehouseId;
            if (!point.HasWarehouse(warehouseId))
                throw new DomainException("warehouse_not_of_point", point.Code);

            Customer? customer = null;     // kupující – odběratel na dokladu
            Customer? recipient = null;    // příjemce – uvede se tam, kam má zboží skončit
            if (request.CustomerId is { } customerId)
            {
                // An inactive customer is treated the same as a missing one, and both give
                // customer_unknown.
                var c = await _db.Customers.AsNoTracking().Include(c => c.Recipients)
                    .SingleOrDefaultAsync(c => c.Id == customerId && c.IsActive, ct);
                customer = c ?? throw new DomainException("customer_unknown");
                if (!customer.IsRecipient)
                    throw new DomainException("customer_not_recipient");
                // With no explicit recipient and a payer set, the roles swap. For example, a
                // branch with a head-office payer is billed to the head office, while the branch
                // becomes the recipient. The payer must be active but is not checked for
                // IsRecipient.
                if (request.RecipientId is null && customer.PayerId is { } payerId)
                {
                    // platí plátce, zboží dostane sám odběratel
                    recipient = customer;
                    var p = await _db.Customers.AsNoTracking().Include(c => c.Recipients)
                        .SingleOrDefaultAsync(c => c.Id == payerId && c.IsActive, ct);
                    customer = p ?? throw new DomainException("customer_unknown");
                }
                else if (request.RecipientId is { } recipientId)
                {
                    // An explicit recipient must be listed among the buyer's recipients. It is
                    // then loaded without an IsActive filter, and a missing row reuses the same
                    // error code. When RecipientId is given, no payer substitution happens.
                    if (customer.Recipients.All(r => r.RecipientId != recipientId))
                        throw new DomainException("order_recipient_not_of_customer");
                    var r = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == recipientId, ct);
                    recipient = r ?? throw new DomainException("order_recipient_not_of_customer");
                }
            }

            string? settlement = null;
            if (!string.IsNullOrWhiteSpace(request.PaymentMethod))
                settlement = (await _dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct)).Code;

            // A missing amount counts as zero, and zero or negative amounts skip the counter
            // check.
            decimal paid = request.PaidAmount ?? 0m;
            if (paid > 0m)
            {
                // The method is resolved from the request, then from the buyer (already the payer
                // after substitution), then from "Cash". An unknown code yields a null kind and is
                // rejected.
                var method = (await _dictionaries.GetPaymentMethodsAsync(ct))
                    .FirstOrDefault(m => m.Code == (settlement ?? customer?.PaymentMethod ?? "Cash"));
                var kind = method?.Kind;
                if (kind is not (PaymentKind.Cash or PaymentKind.Card))
                    throw new DomainException("payment_method_not_at_counter");
            }

            // Datum před cenami: zdrojová cena platí dle sazby k datu uskutečnění, ne dle dneška
            var issueDay = IssueDay(request.IssueDate);
            // Lines are prepared with the issue day, so VAT is resolved as of that day.
            var preparedLines = await PrepareLinesAsync(request.Lines, issueDay, ct);
            var invoice = await _rates.ForInvoiceAsync(request, issueDay, ct);
            var (periodFrom, periodTo) = SalesDocument.CheckPeriod(
                request.Type, request.PeriodFrom, request.PeriodTo, invoice.SoldOn, issueDay);
            DocumentRates.EnsurePeriod(issueDay, periodTo);
            // The issue-day check with the buyer's tax id runs only when the invoice carries a
            // rate.
            if (invoice.Rate is not null) _rates.EnsureIssueDay(issueDay, customer?.TaxId);

            var issuedAt = IssuedAt(issueDay);
            var defaults = await _calculation.DefaultsAsync(ct);
            // An explicit basis or discount in the request wins. A request discount of 0 overrides
            // the customer's discount rather than falling through to it.
            var basis = request.PriceBasis ?? defaults.For(request.Type, customer?.TaxId);
            var discount = request.DiscountPercent ?? customer?.DiscountPercent ?? 0m;
            // Uses the customer id from the request. After payer substitution, that is the
            // recipient rather than the buyer.
            var prices = await _priceSources.ResolveAsync(request.CustomerId, issueDay, basis, invoice.Rate,
                request.Lines, ct);
            // Receipts and invoices draw from separate sequences keyed per point code and dated by
            // issuedAt. The number is also passed to the stock issue.
            var number = await _numbers.NextAsync(request.Type == SalesDocumentType.Receipt
                ? "sales.receipt" : "sales.invoice",
                new NumberingContext { PointOfSale = point.Code }, issuedAt, ct);

            // Line inputs keep the order of the prepared lines, which matches the request order.
            var lines = preparedLines.Select(p => SalesCalculation.LineInput(p.Line,
                p.Product.Name, p.CustomFields, basis, discount, defaults.Discounts)).ToList();
            var document = SalesDocument.IssueDirect(new(number, request.Type, customer,
                issuedAt, issueDay, point, settlement, paid, basis, defaults.Vat, request.DueDate,
                request.CustomerOrderNumber, discount)
            {
                SplitPayment = request.SplitPayment,
                Flags = request.Flags,
                ReceiptPrinterId = request.ReceiptPrinterId,
                Extensions = request.Extensions,
                SoldOn = invoice.SoldOn,
                VatDay = invoice.VatDay,
                Rate = invoice.Rate,
                PeriodFrom = periodFrom,
                PeriodTo = periodTo,
            }, lines);

            // Services never move stock. If every line is a service, no movement is made and no
            // goods issue is recorded.
            var stockLines = preparedLines.Where(p => !p.Product.IsService)
                .Select(p => new StockQuantity(p.Line.ProductId, p.Line.Quantity)).ToList();
            if (stockLines.Count > 0)
            {
                var reference = new StockReference(ReferenceType, document.Id);
                var issued = allowBelowStock
                    ? await _stock.IssueBelowStockAsync(reference, warehouseId, stockLines, number, ct)
                    : await _stock.IssueAsync(reference, warehouseId, stockLines, number, ct);
                document.RecordGoodsIssue(issued.MovementId, issued.MovementNumber);
            }

            document.SetExemptionBasis(request.ExemptionBasis);
            document.SetNotes(request.Notes);
            // The address text is split on newlines with empty entries dropped. A null address
            // leaves the address lines null.
            if (recipient is not null)
                document.SetRecipient(recipient.Name, recipient.TaxId,
                    recipient.AddressText()?.Split('\n', StringSplitOptions.RemoveEmptyEntries));

            // Only registers the document with the context. Nothing here calls SaveChanges.
            _db.Documents.Add(document);
            return document;
        }, cancellationToken);

    public async Task<IReadOnlyList<PreparedLine>> PrepareLinesAsync(
        IReadOnlyCollection<SalesOrderLineRequest> lines, DateOnly day, CancellationToken cancellationToken)
    {
        // Products are loaded in one batch. Rejecting missing or inactive ones first guarantees
        // that the known[...] lookups below find every id.
        var known = await _products.GetAsync(lines.Select(l => l.ProductId), cancellationToken);
        if (lines.Any(l => !known.TryGetValue(l.ProductId, out var p) || !p.IsActive))
            throw new DomainException("product_unknown");

        await SalesVat.ResolveAsync(_dictionaries, lines, day, cancellationToken);
        // Each quantity is checked against its product's unit precision. The product code is
        // passed along, presumably for the error.
        await _dictionaries.EnsurePrecisionAsync(lines.Select(l =>
            (known[l.ProductId].UnitCode, l.Quantity, known[l.ProductId].Code)), cancellationToken);

        var productFields = await _products.GetCustomFieldsAsync(lines.Select(l => l.ProductId), cancellationToken);
        var prepared = new List<PreparedLine>();
        // Lines are normalized one after another, so the output order matches the input order.
        foreach (var item in lines)
            prepared.Add(new PreparedLine(item, known[item.ProductId],
                await _customFields.NormalizeAsync("sales.document-line", item.CustomFields,
                    Related(productFields.GetValueOrDefault(item.ProductId)), cancellationToken: cancellationToken)));
        return prepared;
    }

    /// <summary>
    /// Exposes the product's custom fields under "catalog.product" for line-field normalization. A
    /// product without fields gets an empty dictionary, never null.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Related(
        IReadOnlyDictionary<string, string>? productFields) => new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["catalog.product"] = productFields ?? new Dictionary<string, string>(),
        };

    public sealed record PreparedLine(SalesOrderLineRequest Line, ProductSnapshot Product, string CustomFields);

    /// <summary>Datum uskutečnění: když nezadán, dnešní; budoucí se nepřipouští.</summary>
    public DateOnly IssueDay(DateOnly? chosen)
    {
        var day = chosen ?? _calendar.Today;
        if (day > _calendar.Today) throw new DomainException("document_date_future");
        return day;
    }

    /// <summary>Pro jiný než dnešní den se vezme jeho začátek s aktuálním místním časem.</summary>
    private DateTimeOffset IssuedAt(DateOnly day)
    {
        var now = _clock.GetUtcNow();
        if (day == _calendar.Today) return now;
        return _calendar.StartOf(day).Add(TimeZoneInfo.ConvertTime(now, _calendar.Zone).TimeOfDay).ToUniversalTime();
    }
}
