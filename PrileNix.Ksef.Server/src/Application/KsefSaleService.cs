/*
 * Keeps a local register of the sales invoices that KSeF holds under the seller's tax id, and
 * turns them into sales documents. FetchAsync queries the gateway in 90-day windows and stores new
 * headers through AddAsync. GetAsync and XmlAsync read an entry, downloading the FA XML when the
 * entry has none. ImportAsync parses that XML, resolves the customer and the line products,
 * creates the document and, in settled mode, adds an accepted submission. ImportAllAsync runs
 * ImportAsync for each waiting entry in its own DI scope and records failures through FailedAsync.
 * Changes go through the unit of work's ExecuteAsync, while reads use no-tracking queries.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// ImportAllAsync resolves fresh instances of this class from new scopes, so each bulk import works
/// with the services of its own scope.
/// </summary>
public sealed class KsefSaleService
{
    /// <summary>
    /// Holds the Sales, Submissions and SaleProductRules sets that this class reads and changes.
    /// </summary>
    private readonly KsefDbContext _db;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IKsefGateway _gateway;
    private readonly KsefSendService _send;
    private readonly KsefEnvironment _environment;
    private readonly ISalesImport _sales;
    private readonly ICustomerRegistry _customers;
    private readonly ICustomerLookup _customerLookup;
    private readonly IProductCatalog _products;
    private readonly IProductFactory _productFactory;
    private readonly IReferenceData _dictionaries;
    private readonly IPluginSettings _settings;
    private readonly ICurrentUser _currentUser;
    private readonly IBusinessCalendar _calendar;
    /// <summary>
    /// Used only by ImportAllAsync, to give each entry and each failure record a separate scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Every timestamp written by this class comes from this clock's UTC time.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Unit used for a created product when the invoice's unit text matches no dictionary unit. If
    /// this code is not in the dictionary either, the first unit is used.
    /// </summary>
    private const string DefaultUnit = "pcs";

    public KsefSaleService(KsefDbContext db, IUnitOfWork unitOfWork, IKsefGateway gateway, KsefSendService send,
        KsefEnvironment environment, ISalesImport sales, ICustomerRegistry customers, ICustomerLookup customerLookup,
        IProductCatalog products, IProductFactory productFactory, IReferenceData dictionaries, IPluginSettings settings,
        ICurrentUser currentUser, IBusinessCalendar calendar, IServiceScopeFactory scopes, TimeProvider clock)
    {
        _db = db;
        _unitOfWork = unitOfWork;
        _gateway = gateway;
        _send = send;
        _environment = environment;
        _sales = sales;
        _customers = customers;
        _customerLookup = customerLookup;
        _products = products;
        _productFactory = productFactory;
        _dictionaries = dictionaries;
        _settings = settings;
        _currentUser = currentUser;
        _calendar = calendar;
        _scopes = scopes;
        _clock = clock;
    }

    /// <summary>
    /// Fetches the sales invoices issued under our tax id in KSeF. Asks in
    /// 90-day periods and stores the headers; entries that the sales books
    /// already have are marked as found.
    /// </summary>
    public async Task<int> FetchAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken,
        IOperationProgress? progress = null)
    {
        // The span is counted in days. For example, 2024-01-01 to 2027-01-06 is 1101 days and is
        // rejected. The limit is passed as the message argument.
        if (to < from || to.DayNumber - from.DayNumber > 1100)
            throw new DomainException("ksef_sale_period", 1100);

        // Interactive callers pass progress and get an error. Callers without progress get 0 and
        // no error.
        if (!await _gateway.IsConfiguredAsync(cancellationToken))
        {
            if (progress is not null)
                throw new DomainException("ksef_not_configured");
            return 0;
        }

        progress ??= NoProgress.Instance;

        string nip = await _send.SellerNipAsync(cancellationToken);
        int added = 0;
        // Windows start every 90 days and end 89 days later, clipped to the end date. For example,
        // 2024-01-01 to 2024-04-15 gives 2024-01-01–2024-03-30 and then 2024-03-31–2024-04-15.
        for (DateOnly start = from; start <= to; start = start.AddDays(90))
        {
            DateOnly end = start.AddDays(89) > to ? to : start.AddDays(89);
            progress.Step("Ksef.Sales.Operation.Querying", [start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd")]);
            // The upper bound is the start of the day after the window's end, so the last day is
            // covered in full.
            var found = await _gateway.QuerySalesAsync(nip, _calendar.StartOf(start), _calendar.StartOf(end.AddDays(1)), cancellationToken);
            progress.Step("Ksef.Operation.Saving");
            // Each window is saved in its own ExecuteAsync call. The total counts only entries
            // that are left waiting for import.
            added += await AddAsync(found, cancellationToken);
        }
        return added;
    }

    /// <summary>
    /// Returns how many stored headers are neither already in the sales books nor rejected for
    /// their currency.
    /// </summary>
    private Task<int> AddAsync(IReadOnlyList<KsefIncomingSale> found, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            var numbers = found.Select(f => f.KsefNumber).ToList();

            // Numbers already stored as fetched sales or as our own submissions are skipped.
            var known = (await _db.Sales.AsNoTracking().Where(s => numbers.Contains(s.KsefNumber))
                .Select(s => s.KsefNumber).ToListAsync(ct)).ToHashSet();
            // Submissions hold the KSeF numbers of invoices sent from here. Their numbers come
            // back in the query too.
            known.UnionWith(await _db.Submissions.AsNoTracking()
                .Where(s => s.KsefNumber != null && numbers.Contains(s.KsefNumber)).Select(s => s.KsefNumber).ToListAsync(ct));
            // Sales documents that already carry one of these KSeF numbers, keyed by that number.
            var existing = await _sales.ExistingByKsefAsync(numbers, ct);

            int added = 0;
            // HashSet.Add returns false for numbers already known and for repeats within the same
            // batch, so each number is stored at most once.
            foreach (var item in found.Where(f => known.Add(f.KsefNumber)))
            {
                var sale = new KsefSale(item.KsefNumber, item.InvoiceNumber, item.BuyerId, item.BuyerName, item.IssueDate,
                    item.Net, item.Vat, item.Gross, item.Currency, item.Kind, _clock.GetUtcNow());
                // A match in the sales books wins over the currency check. "ksef_sale_currency" is
                // one of the Unsupported codes.
                if (existing.TryGetValue(item.KsefNumber, out var document))
                    sale.FoundInSystem(document.Id, document.Number, _clock.GetUtcNow());
                else if (!string.Equals(item.Currency, "PLN", StringComparison.OrdinalIgnoreCase))
                    sale.NotSupported("ksef_sale_currency", item.Currency);
                else
                    added++;
                // The entry is stored in every branch. Only its state differs.
                _db.Sales.Add(sale);
            }
            return added;
        }, cancellationToken);

    /// <summary>Full entry – the fetched header plus the downloaded invoice.</summary>
    public async Task<KsefSaleDetailDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // FindAsync reads without tracking. XmlAsync may then download the XML and save it in its
        // own unit of work.
        var sale = await FindAsync(id, cancellationToken);
        var fa = FaSaleReader.Read(await XmlAsync(id, cancellationToken));
        var values = await _settings.GetAsync("ksef", cancellationToken);

        var customer = await CustomerAsync(fa.Buyer, cancellationToken);
        var matches = await MatchAsync(fa, cancellationToken);
        string number = fa.Number.Trim();
        // Only new entries are checked. A number longer than 32 characters, or one already used by
        // a document, makes the detail propose OtherNumber instead.
        bool otherBook = sale.Status == KsefSaleStatus.New
            && (number.Length > 32 || (await _sales.ExistingDocumentsAsync([number], cancellationToken)).Count > 0);
        // Line DTOs take their match by position, because MatchAsync returns one result per FA
        // line in order. Problems are sent as "code:argument" strings, and the created list comes
        // from the JSON stored on import.
        return new KsefSaleDetailDto(sale.Id, sale.KsefNumber, fa.Number, fa.IssueDate, fa.DueDate, fa.Type.ToString(), sale.Status,
            sale.Message, fa.Buyer.Name, fa.Buyer.TaxId, fa.Buyer.Address, customer?.Id, customer?.Name,
            fa.Net, fa.Vat, fa.Gross, fa.Paid, fa.CorrectedNumber, fa.Problem is { } problem ? Code(problem) : null, otherBook,
            otherBook ? OtherNumber(number) : number, SettledBlock(fa) is { } settled ? Code(settled) : null,
            Choice(values, "sales_mode", KsefSaleMode.History), Choice(values, "sales_items", default(KsefSaleItems)),
            values.Flag("sales_consumer_cards"),
            fa.Lines.Select((l, i) => new KsefSaleLineDto(i, l.Name, l.Index, l.Gtin, l.Unit, l.Quantity, l.NetPrice,
                l.VatCode, l.Net, l.Vat, l.FromInvoice, matches[i].Match, matches[i].Product?.Id,
                matches[i].Product is { } product ? $"{product.Code} – {product.Name}" : null)).ToList(),
            JsonSerializer.Deserialize<List<KsefSaleCreated>>(sale.Created) ?? []);
    }

    /// <summary>The invoice, downloaded from KSeF when it isn't stored.</summary>
    public async Task<string> XmlAsync(Guid id, CancellationToken cancellationToken)
    {
        var sale = await FindAsync(id, cancellationToken);
        if (sale.Xml is not null)
            return sale.Xml;

        // The download uses the seller NIP. The XML is handed to a tracked copy of the entry
        // through Downloaded, separately from any later import.
        string xml = await _gateway.DownloadAsync(await _send.SellerNipAsync(cancellationToken), sale.KsefNumber, cancellationToken);
        await _unitOfWork.ExecuteAsync(async ct => (await _db.Sales.SingleAsync(s => s.Id == id, ct)).Downloaded(xml), cancellationToken);
        return xml;
    }

    /// <summary>
    /// Records the reason, the current user and the time on the tracked entry.
    /// </summary>
    public Task SkipAsync(Guid id, string reason, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct => (await TrackedAsync(id, ct)).Skip(reason, _currentUser.UserName, _clock.GetUtcNow()), cancellationToken);

    public Task RestoreAsync(Guid id, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct => (await TrackedAsync(id, ct)).Restore(), cancellationToken);

    /// <summary>
    /// Error codes that FailedAsync records as NotSupported. Any other domain error is recorded as
    /// Failed.
    /// </summary>
    private static readonly HashSet<string> Unsupported = ["ksef_sale_kind", "ksef_sale_currency", "ksef_sale_procedure"];

    /// <summary>Why the invoice can't be booked as settled, if it can't.</summary>
    private static (string, string?)? SettledBlock(FaSale fa)
    {
        // Correction period values "1" and "3" block only settled mode. The invoice number goes
        // out as the argument.
        if (fa.CorrectionPeriod is "1" or "3")
            return ("ksef_sale_correction_period", fa.Number);
        return null;
    }

    /// <summary>Creates a sales document from the invoice.</summary>
    public async Task<KsefSaleImportedDto> ImportAsync(Guid id, KsefSaleImportRequest request, KsefSaleRights rights,
        CancellationToken cancellationToken, string? by = null)
    {
        // The XML is fetched, and possibly downloaded, before the import's unit of work starts.
        var xml = await XmlAsync(id, cancellationToken);
        var fa = FaSaleReader.Read(xml);

        // A problem found by the reader blocks every mode, while the settled block applies only to
        // Settled.
        if (fa.Problem is { } problem)
            throw new DomainException(problem.Code, problem.Value ?? "");
        if (request.Mode == KsefSaleMode.Settled && SettledBlock(fa) is { } settled)
            throw new DomainException(settled.Item1, settled.Item2 ?? "");

        // Settings, NIP and endpoint are read outside the unit of work. The unit of work then only
        // loads and changes data.
        var nip = await _send.SellerNipAsync(cancellationToken);
        var endpoint = await _environment.GetAsync(cancellationToken);
        var values = await _settings.GetAsync("ksef", cancellationToken);

        return await _unitOfWork.ExecuteAsync(async ct =>
        {
            var sale = await TrackedAsync(id, ct);
            // The state check runs on the tracked entry inside the unit of work that writes the
            // import.
            sale.RequireNew();

            // A number sent by the caller overrides the FA number. It must pass the same
            // 32-character and uniqueness rule that GetAsync uses, so sending back the proposed
            // OtherNumber works.
            string number = string.IsNullOrWhiteSpace(request.Number) ? fa.Number.Trim() : request.Number.Trim();
            if (number.Length > 32 || (await _sales.ExistingDocumentsAsync([number], ct)).Count > 0)
                throw new DomainException("ksef_sale_number_taken", number);

            var created = new List<KsefSaleCreated>();
            // The customer is resolved before the lines. Both add to created, which is stored as
            // JSON on the entry at the end.
            var customer = await EnsureCustomerAsync(fa.Buyer, request, rights, created, ct);
            var lines = await LinesAsync(fa, request, rights, values, created, ct);

            bool settlesPayment = request.Mode == KsefSaleMode.Settled;
            DateOnly issued = KsefNumbers.Date(sale.KsefNumber) ?? fa.IssueDate;   // date of the KSeF number, else the issue date
            // The document time is noon of the issue day, converted to UTC. Nearby time offsets
            // therefore keep the same calendar date. The customer name falls back to the buyer
            // name and is clipped to 200 characters.
            var document = new ImportedDocument("KSeF", number, fa.Type, _calendar.StartOf(fa.IssueDate).AddHours(12).ToUniversalTime(), customer?.Id,
            Clip(customer?.Name ?? fa.Buyer.Name, 200), fa.Buyer.TaxId, fa.Buyer.Address, PaymentMethod(fa.PaymentForm), fa.DueDate,
            PriceBasis.Net, fa.Net, fa.Vat, fa.Gross, lines)
            {
                Notes = Notes(fa, number),
                CustomerOrderNumber = fa.OrderNumber,
                CorrectedNumber = fa.CorrectedNumber,
                CorrectedDocumentId = await CorrectedAsync(fa, ct),
                KsefNumber = sale.KsefNumber,
                KsefDate = issued,
                SplitPayment = fa.SplitPayment,
                Settled = settlesPayment,
                PaidElsewhere = fa.Paid,
                ExemptionBasis = fa.ExemptionBasis,
            };

            Guid documentId = await _sales.CreateDocumentAsync(document, ct);

            if (settlesPayment)   // already in KSeF: recorded as accepted so it isn't sent again
            {
                // The hash is taken over the XML as fetched. It is used both in Prepare and in the
                // verification URL built from the endpoint's QrUrl, the NIP and the issue date.
                // The accepted time is noon UTC of the KSeF date.
                string hash = FaXmlBuilder.Hash(xml);
                var submission = new KsefSubmission(documentId, number, fa.Type, fa.IssueDate, _clock.GetUtcNow());
                submission.Prepare(xml, hash, nip);
                submission.Accepted(sale.KsefNumber, null, null, FaXmlBuilder.VerificationUrl(endpoint.QrUrl, nip, fa.IssueDate, hash),
                    new DateTimeOffset(issued.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero));
                _db.Submissions.Add(submission);
            }

            // The created list is stored as JSON. The importing user is the by argument when
            // given, else the current user.
            sale.Imported(documentId, number, settlesPayment, JsonSerializer.Serialize(created), by ?? _currentUser.UserName, _clock.GetUtcNow());
            return new KsefSaleImportedDto(documentId, number);
        }, cancellationToken);
    }

    /// <summary>
    /// Imports every waiting invoice. Invoices that aren't up to the rules
    /// stay in line – their reason is still there to be changed – so one
    /// bad entry can't hold the rest back.
    /// </summary>
    public async Task<(int Imported, int Waiting)> ImportAllAsync(KsefSaleRights rights, string by, CancellationToken cancellationToken,
        IOperationProgress? progress = null)
    {
        progress ??= NoProgress.Instance;

        var values = await _settings.GetAsync("ksef", cancellationToken);
        // The ids are read once, oldest issue date first, then by KSeF number. The loop works on
        // this snapshot.
        var ids = await _db.Sales.AsNoTracking().Where(s => s.Status == KsefSaleStatus.New)
            .OrderBy(s => s.IssueDate).ThenBy(s => s.KsefNumber).Select(s => s.Id).ToListAsync(cancellationToken);

        int imported = 0, waiting = 0;
        progress.Step("Ksef.Sales.Operation.Importing");
        foreach (var id in ids)
        {
            // Reports how many entries are done so far against the total.
            progress.Count(imported + waiting, ids.Count);

            // Each entry gets its own scope and service instance, so whatever one import leaves in
            // its services is not reused by the next.
            await using var scope = _scopes.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService<KsefSaleService>();
            try
            {
                // The request comes entirely from the settings. CreateCustomer is always on, but
                // EnsureCustomerAsync still applies rights and the consumer-card setting.
                await service.ImportAsync(id, new KsefSaleImportRequest
                {
                    Mode = Choice(values, "sales_mode", KsefSaleMode.History),
                    Items = Choice(values, "sales_items", default(KsefSaleItems)),
                    CreateProducts = values.Flag("sales_create_products"),
                    CreateCustomer = true,
                }, rights, cancellationToken, by);
                imported++;
            }
            catch (DomainException error)
            {
                waiting++;
                // The failure is written from another fresh scope, apart from the scope whose
                // import has just thrown.
                await using var other = _scopes.CreateAsyncScope();
                await other.ServiceProvider.GetRequiredService<KsefSaleService>()
                    .FailedAsync(id, error, cancellationToken);
            }
        }
        return (imported, waiting);
    }

    /// <summary>
    /// Keeps the error code and its first argument as text. For example, ksef_sale_lines_undecided
    /// with 3 is recorded as Failed with "3", and ksef_sale_currency is recorded as NotSupported.
    /// </summary>
    private Task FailedAsync(Guid id, DomainException error, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            var sale = await TrackedAsync(id, ct);
            string? value = error.Arguments.FirstOrDefault()?.ToString();
            if (Unsupported.Contains(error.Code))
                sale.NotSupported(error.Code, value);
            else
                sale.Failed(error.Code, value);
        }, cancellationToken);

    /// <summary>
    /// The customer the invoice already points to. Kept apart from
    /// <see cref="EnsureCustomerAsync"/> because opening an entry must not
    /// change a single card.
    /// </summary>
    private async Task<CustomerSnapshot?> CustomerAsync(FaSaleBuyer buyer, CancellationToken ct)
    {
        // Buyers without a tax id are never matched to a card.
        if (string.IsNullOrWhiteSpace(buyer.TaxId))
            return null;

        // Takes the first active card among all cards found for the tax id. The result is null
        // when the lookup has no snapshot for it.
        var match = (await _customers.FindByTaxIdsAsync([buyer.TaxId], ct)).Values.SelectMany(m => m).FirstOrDefault(m => m.IsActive);
        return match is null ? null
            : (await _customerLookup.GetAsync([match.Id], ct)).GetValueOrDefault(match.Id);
    }

    private async Task<CustomerSnapshot?> EnsureCustomerAsync(FaSaleBuyer buyer, KsefSaleImportRequest request, KsefSaleRights rights,
        List<KsefSaleCreated> created, CancellationToken ct)
    {
        // A customer chosen in the request wins over any matching. An unknown id fails the import.
        if (request.CustomerId is { } chosen)
            return (await _customerLookup.GetAsync([chosen], ct)).GetValueOrDefault(chosen)
                ?? throw new DomainException("customer_unknown");

        if (await CustomerAsync(buyer, ct) is { } existing)
            return existing;

        // Consumers without a card are allowed while the setting says so.
        bool consumer = string.IsNullOrWhiteSpace(buyer.TaxId);
        // Consumers get a card only when both the request and the "sales_consumer_cards" setting
        // allow it. Buyers with a tax id need only the request flag.
        bool create = consumer
            ? request.CreateCustomer && (await _settings.GetAsync("ksef", ct)).Flag("sales_consumer_cards")
            : request.CreateCustomer;
        // A consumer may be imported without a card. A buyer with a tax id may not.
        if (!create)
            return consumer ? null : throw new DomainException("ksef_sale_customer_required", buyer.Name);
        if (!rights.Customers)
            throw new DomainException("ksef_sale_customer_rights", buyer.Name);

        // The name is trimmed and clipped to 200 characters, and the new card is logged in created
        // for the entry.
        var id = await _customers.CreateAsync(new NewCustomerData(Clip(buyer.Name, 200), buyer.TaxId, buyer.Email,
            buyer.Street, buyer.PostalCode, buyer.City), ct);
        created.Add(new KsefSaleCreated("customer", id, buyer.Name));
        return (await _customerLookup.GetAsync([id], ct)).GetValueOrDefault(id);
    }

    private async Task<IReadOnlyList<LineMatch>> MatchAsync(FaSale fa, CancellationToken ct)
    {
        // Rule keys come only from lines taken from the invoice, and all matching rules are loaded
        // in one query.
        var keys = fa.Lines.Where(l => l.FromInvoice).Select(l => KsefSaleProductRule.KeyOf(l.Index, l.Name)).Distinct().ToList();
        var rules = await _db.SaleProductRules.AsNoTracking().Where(r => keys.Contains(r.Key))
            .ToDictionaryAsync(r => r.Key, r => r.ProductId, ct);
        var ruled = await _products.GetAsync(rules.Values, ct);

        var result = new List<LineMatch>();
        // The result has one element per line in FA order. Lines not taken from the invoice get
        // None.
        foreach (var line in fa.Lines)
            result.Add(line.FromInvoice ? await MatchAsync(line, rules, ruled, ct) : new LineMatch(KsefSaleMatch.None));
        return result;
    }

    /// <summary>Barcode first, then code, the remembered choice and the name.</summary>
    private async Task<LineMatch> MatchAsync(FaSaleLine line, Dictionary<string, Guid> rules,
        IReadOnlyDictionary<Guid, ProductSnapshot> ruled, CancellationToken ct)
    {
        // An inactive product at any step falls through to the next step. The name search asks for
        // a single result and takes it.
        if (line.Gtin is { } barcode && await _products.FindByBarcodeAsync(barcode, ct) is { Product: { } byBarcode } && byBarcode.IsActive)
            return new LineMatch(KsefSaleMatch.Barcode, byBarcode);
        if (line.Index is { } index && await _products.FindByCodeAsync(index, ct) is { } byCode && byCode.IsActive)
            return new LineMatch(KsefSaleMatch.Code, byCode);
        if (rules.TryGetValue(KsefSaleProductRule.KeyOf(line.Index, line.Name), out var ruleProduct)
            && ruled.GetValueOrDefault(ruleProduct) is { } ruledProduct && ruledProduct.IsActive)
            return new LineMatch(KsefSaleMatch.Rule, ruledProduct);

        var byName = await _products.SearchByNameAsync(line.Name, 1, ct);
        return byName is { Count: >= 1 } ? new LineMatch(KsefSaleMatch.Name, byName[0]) : new LineMatch(KsefSaleMatch.None);
    }

    private async Task<IReadOnlyList<ImportedDocumentLine>> LinesAsync(FaSale fa, KsefSaleImportRequest request, KsefSaleRights rights,
        PluginSettingsValues values, List<KsefSaleCreated> created, CancellationToken ct)
    {
        // Indexed like fa.Lines. A null entry leaves that line as plain text.
        var productOf = new Guid?[fa.Lines.Count];

        // Outside Products mode, no line is linked to a product.
        if (request.Items == KsefSaleItems.Products)
        {
            var matches = await MatchAsync(fa, ct);
            // Choices are keyed by line index. When an index repeats, the last choice wins.
            var choice = request.Lines.GroupBy(l => l.Index).ToDictionary(g => g.Key, g => g.Last());
            // Products created in this import, by rule key, so lines with the same index and name
            // share one new product.
            var created1 = new Dictionary<string, Guid>();
            string? key;
            int undecided = 0;

            for (int i = 0; i < fa.Lines.Count; i++)
            {
                FaSaleLine line = fa.Lines[i];
                if (!line.FromInvoice)
                    continue;

                key = KsefSaleProductRule.KeyOf(line.Index, line.Name);
                var pick = choice.GetValueOrDefault(i);
                if (pick?.Action == KsefSaleLineAction.Text)
                    continue;
                // An explicit product must exist and is remembered as the rule for this line's
                // key.
                if (pick?.Action == KsefSaleLineAction.Product)
                {
                    if (pick.ProductId is not { } chosen)
                        throw new DomainException("product_unknown");
                    if (!(await _products.GetAsync([chosen], ct)).ContainsKey(chosen))
                        throw new DomainException("product_unknown");
                    productOf[i] = chosen;
                    await RememberAsync(key, chosen, ct);
                }
                else if (pick is null && matches[i].Match is KsefSaleMatch.Barcode or KsefSaleMatch.Code or KsefSaleMatch.Rule
                         && matches[i].Product is { } product)
                    productOf[i] = product.Id;
                else if (pick?.Action == KsefSaleLineAction.Create || request.CreateProducts)
                {
                    if (!created1.TryGetValue(key, out var createdProduct))
                    {
                        createdProduct = await CreateProductAsync(line, rights, values, created, ct);
                        created1[key] = createdProduct;
                        await RememberAsync(key, createdProduct, ct);
                    }
                    productOf[i] = createdProduct;
                }
                else
                    undecided++;              // nothing chosen: the whole entry waits
            }
            // Any undecided line fails the whole import, with the count as the argument. For
            // example, 2 open lines give ksef_sale_lines_undecided with 2.
            if (undecided > 0)
                throw new DomainException("ksef_sale_lines_undecided", undecided);
        }

        // Discount is 0, and the gross price is the net price times (100 + rate) / 100, rounded to
        // 2 places away from zero. For example, 19.99 at 23 gives 24.5877, which becomes 24.59.
        // Classifications are kept only when ProductClassification accepts them.
        return fa.Lines.Select((l, i) => new ImportedDocumentLine(l.Name, null, l.Unit, l.Quantity, l.NetPrice, 0m, l.NetPrice,
            Math.Round(l.NetPrice * (100 + l.VatRate) / 100, 2, MidpointRounding.AwayFromZero), l.VatRate, l.VatCode, l.Net, l.Vat)
        {
            ProductId = productOf[i],
            Gtu = ProductClassification.TryGtu(l.Gtu, out var gtu) ? gtu : null,
            Cn = ProductClassification.TryCn(l.Cn, out var cn) ? cn : null,
            Pkwiu = ProductClassification.TryPkwiu(l.Pkwiu, out var pkwiu) ? pkwiu : null,
        }).ToList();
    }

    private async Task<Guid> CreateProductAsync(FaSaleLine line, KsefSaleRights rights,
        PluginSettingsValues values, List<KsefSaleCreated> created, CancellationToken ct)
    {
        // Checked before any product is written, together with the category that the
        // "sales_product_category" setting must give as a Guid.
        if (!rights.Products)
            throw new DomainException("ksef_sale_product_rights", line.Name);
        if (!Guid.TryParse(values.Text("sales_product_category"), out var category))
            throw new DomainException("ksef_sale_product_category");

        var units = await _dictionaries.GetUnitsAsync(ct);
        // The unit text is trimmed, trailing dots are removed and it is lowercased. Each unit's
        // names and code are normalised the same way, so "Szt." and "szt" compare equal.
        string text = (line.Unit ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        string unit = units.FirstOrDefault(u => u.Names.Values.Append(u.Code).Any(n => n.Trim().TrimEnd('.').ToLowerInvariant() == text))?.Code
            ?? (units.Any(u => u.Code == DefaultUnit) ? DefaultUnit : units[0].Code);

        // The invoice index is used as the code when it has 1 to 32 characters. Otherwise the
        // factory issues the next code for the configured prefix, or "KS".
        string code = line.Index is { Length: > 0 and <= 32 } index ? index
            : await _productFactory.NextCodeAsync(values.Text("sales_product_prefix") ?? "KS", ct);
        // The net price is copied only when "sales_product_price" is set, else it is 0. A GTIN
        // becomes a single trimmed barcode with its detected type and quantity 1.
        var product = await _productFactory.CreateAsync(new SaveProductRequest
        {
            Code = code,
            Name = Clip(line.Name, 200),
            UnitCode = unit,
            Kind = ProductKind.Goods,
            NetPrice = values.Flag("sales_product_price") ? line.NetPrice : 0m,
            VatCode = line.VatCode,
            Gtu = ProductClassification.TryGtu(line.Gtu, out var gtu) ? gtu : null,
            Cn = ProductClassification.TryCn(line.Cn, out var cn) ? cn : null,
            Pkwiu = ProductClassification.TryPkwiu(line.Pkwiu, out var pkwiu) ? pkwiu : null,
            CategoryIds = [category],
            Barcodes = string.IsNullOrWhiteSpace(line.Gtin) ? [] : [new BarcodeDto(line.Gtin.Trim(), Barcodes.Detect(line.Gtin.Trim()), 1m)],
        }, ct);
        created.Add(new KsefSaleCreated("product", product, line.Name));
        return product;
    }

    private async Task RememberAsync(string key, Guid productId, CancellationToken ct)
    {
        // The local set is searched first, so a rule added earlier in the same unit of work is
        // changed rather than added twice. Then the database is checked.
        var rule = _db.SaleProductRules.Local.FirstOrDefault(r => r.Key == key)
            ?? await _db.SaleProductRules.SingleOrDefaultAsync(r => r.Key == key, ct);
        if (rule is null)
            _db.SaleProductRules.Add(new KsefSaleProductRule(key, productId, _clock.GetUtcNow()));
        else
            rule.Change(productId, _clock.GetUtcNow());
    }

    private async Task<Guid?> CorrectedAsync(FaSale fa, CancellationToken ct)
    {
        // Looks for the corrected invoice first among this module's submissions, then among sales
        // documents with that KSeF number. The result is null when neither has it.
        if (fa.CorrectedKsefNumber is not { } number)
            return null;
        return await _db.Submissions.AsNoTracking().Where(s => s.KsefNumber == number).Select(s => (Guid?)s.DocumentId).FirstOrDefaultAsync(ct)
            ?? (await _sales.ExistingByKsefAsync([number], ct)).Values.FirstOrDefault()?.Id;
    }

    /// <summary>Everything from FA that no column of a document fits.</summary>
    private static string? Notes(FaSale fa, string number)
    {
        var lines = new List<string>();
        // The FA number goes into the notes only when the document was given a different number.
        if (number != fa.Number.Trim())
            lines.Add("Numer faktury w KSeF: " + fa.Number.Trim());
        if (fa.CorrectionReason is { } reason)
            lines.Add("Przyczyna korekty: " + reason);
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>A number that fits when the original one is taken or too long.</summary>
    private static string OtherNumber(string number)
    {
        // The body is 32 − 7 = 25 characters. A 30-character number keeps its first 25 characters
        // and gets " (KSeF)", which gives exactly 32.
        const string Tail = " (KSeF)";
        int body = 32 - Tail.Length;
        return (number.Length <= body ? number : number[..body]) + Tail;
    }

    /// <summary>Our payment method for the FA payment form; others are left empty.</summary>
    private static string? PaymentMethod(string? form) => form switch
    {
        "1" => "Cash",          // banknotes and coins
        "2" => "Card",          // any payment card
        "6" => "Transfer",      // bank transfer
        _ => null,
    };

    /// <summary>
    /// Numeric text that parses to no defined member, such as "7", and missing text both give the
    /// fallback.
    /// </summary>
    private static TEnum Choice<TEnum>(PluginSettingsValues values, string key, TEnum fallback) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(values.Text(key), out var value) && Enum.IsDefined(value) ? value : fallback;

    /// <summary>
    /// Gives "code" alone, or "code:argument" when there is an argument.
    /// </summary>
    private static string Code((string Code, string? Argument) value) => value.Argument is null ? value.Code : value.Code + ":" + value.Argument;

    /// <summary>
    /// Trims first and then cuts the trimmed text to max characters.
    /// </summary>
    private static string Clip(string text, int max) => text.Trim().Length <= max ? text.Trim() : text.Trim()[..max];

    /// <summary>
    /// Read-only lookup for building views. Changes must use TrackedAsync instead.
    /// </summary>
    private async Task<KsefSale> FindAsync(Guid id, CancellationToken ct) =>
        await _db.Sales.AsNoTracking().SingleOrDefaultAsync(s => s.Id == id, ct)
        ?? throw new NotFoundException(nameof(KsefSale), id);

    /// <summary>
    /// Tracked lookup, so changes made inside a unit of work are saved with it.
    /// </summary>
    private async Task<KsefSale> TrackedAsync(Guid id, CancellationToken ct) =>
        await _db.Sales.SingleOrDefaultAsync(s => s.Id == id, ct)
        ?? throw new NotFoundException(nameof(KsefSale), id);

    /// <summary>
    /// Product is null only when nothing was matched.
    /// </summary>
    private sealed record LineMatch(KsefSaleMatch Match, ProductSnapshot? Product = null);
}
