/*
 * Keeps a local store of KSeF purchase invoices: it imports them in date windows, registers them
 * as cost documents either by hand or from a rule, and handles rejection, restore and lookups.
 * Import splits the period into windows of at most 90 days and saves each window in its own unit
 * of work, skipping KSeF numbers that are already stored. Registration checks an untracked copy of
 * the purchase and obtains the XML first. Inside one unit of work it then parses lines, applies
 * the deduction, matches a supplier by NIP, calls the cost register and marks the purchase
 * registered. XmlAsync downloads an invoice's XML on first use and caches it; both registration
 * and IncomingAsync depend on it.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Zakupowe faktury z KSeF: wgrywanie, rejestracja kosztem (ręcznie lub z reguły) przez
/// <see cref="ICostRegister"/>, odrzucanie i przywracanie.
/// </summary>
public sealed class KsefPurchaseService(
    KsefDbContext db,
    IUnitOfWork unitOfWork,
    IKsefGateway gateway,
    KsefSendService send,
    ICostRegister costs,
    KsefPurchaseRuleService rules,
    ICustomerRegistry customers,
    ICurrentUser currentUser,
    IBusinessCalendar calendar,
    TimeProvider clock)
{
    /// <summary>
    /// DaysPerQuery sizes one gateway query window and also caps the day count accepted by the
    /// days-based fetch; MaxDays bounds the whole requested range.
    /// </summary>
    private const int DaysPerQuery = 90;
    private const int MaxDays = 1100;

    /// <summary>
    /// Reads without tracking, so the returned DTO reflects what is committed; registration calls
    /// this to return the state after its unit of work.
    /// </summary>
    public async Task<KsefPurchaseDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        var purchase = await db.Purchases.AsNoTracking().SingleOrDefaultAsync(
                p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(KsefPurchase), id);
        return Map(purchase);
    }

    /// <summary>Wgrywa faktury zakupowe z ostatnich dni. Działa też bez nadzoru.</summary>
    public async Task<int> ImportAsync(int days, CancellationToken cancellationToken,
        IOperationProgress? progress = null) =>
        (await FetchAsync(days, cancellationToken, progress)).Count;

    /// <summary>
    /// The returned count covers only purchases newly added locally, not everything KSeF returned
    /// for the range.
    /// </summary>
    public async Task<int> ImportAsync(DateOnly from, DateOnly to,
        CancellationToken cancellationToken, IOperationProgress? progress = null) =>
        (await FetchAsync(from, to, cancellationToken, progress)).Count;

    /// <summary>
    /// Wgrywa zakupy; zwraca identyfikatory nowych lokalnie.
    /// </summary>
    internal Task<IReadOnlyList<Guid>> FetchAsync(int days, CancellationToken cancellationToken,
        IOperationProgress? progress = null)
    {
        // Days are clamped to 1..90, so 0 or a negative value becomes 1 and 200 becomes 90; with
        // days 30 the range runs from today minus 30 through today, both ends included.
        var to = calendar.Today;
        return FetchAsync(to.AddDays(-Math.Clamp(days, 1, DaysPerQuery)), to, cancellationToken, progress);
    }

    internal async Task<IReadOnlyList<Guid>> FetchAsync(DateOnly from, DateOnly to,
        CancellationToken cancellationToken, IOperationProgress? progress = null)
    {
        // A gap of exactly 1100 days still passes; from equal to to is allowed and gives a
        // single-day query.
        if (to < from || to.DayNumber - from.DayNumber > MaxDays)
            throw new DomainException("ksef_sale_period", MaxDays);
        if (!await gateway.IsConfiguredAsync(cancellationToken))
        {
            // Ręczne — błąd, bez nadzoru (null) — cisza.
            if (progress is not null) throw new DomainException("ksef_not_configured");
            return [];
        }
        // From here on progress is never null; unattended calls report to a no-op instance.
        progress ??= NoProgress.Instance;

        // The seller NIP is resolved once and reused for every window.
        var nip = await send.SellerNipAsync(cancellationToken);
        var added = new List<Guid>();
        // Windows start at from and advance 90 days; for a range of day 0 to day 200 the windows
        // are 0–89, 90–179 and 180–200.
        for (var start = from; start <= to; start = start.AddDays(DaysPerQuery))
        {
            // The last window is cut at to, so no query reaches past the requested end.
            var end = start.AddDays(DaysPerQuery - 1) > to ? to : start.AddDays(DaysPerQuery - 1);
            progress.Step("Ksef.Operation.Querying", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The upper bound is the start of the day after end, so the whole end day is included.
            var found = await gateway.QueryPurchasesAsync(nip,
                calendar.StartOf(start), calendar.StartOf(end.AddDays(1)), cancellationToken);
            progress.Step("Ksef.Operation.Saving");
            progress.Count(0, found.Count);
            // Each window is saved before the next one is queried, and the new ids are collected
            // across all windows.
            added.AddRange(await SaveAsync(found, cancellationToken));
        }
        return added;
    }

    private Task<List<Guid>> SaveAsync(IReadOnlyList<KsefIncoming> found, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Only the numbers in this batch are checked against the database, so the lookup stays
            // limited to the found set.
            var numbers = found.Select(f => f.KsefNumber).ToList();
            var known = (await db.Purchases.AsNoTracking()
                .Where(p => numbers.Contains(p.KsefNumber))
                .Select(p => p.KsefNumber)
                .ToListAsync(ct)).ToHashSet();
            var added = new List<Guid>();
            // HashSet.Add returns false for a number already present, so both stored numbers and
            // repeats within the same batch are skipped, and the first occurrence wins.
            foreach (var f in found.Where(f => known.Add(f.KsefNumber)))
            {
                var purchase = new KsefPurchase(f.KsefNumber, f.InvoiceNumber, f.SellerNip,
                    f.SellerName, f.IssueDate, f.Net, f.Vat, f.Gross, f.Currency, clock.GetUtcNow());
                db.Purchases.Add(purchase);
                // The id is read right after construction, before any save, and is what FetchAsync
                // returns.
                added.Add(purchase.Id);
            }
            return added;
        }, cancellationToken);

    /// <summary>Rejestruje zakup jako dokument kosztu.</summary>
    public Task<KsefPurchaseDto> RegisterAsync(Guid id, KsefRegisterCostRequest request,
        CancellationToken cancellationToken) =>
        RegisterAsync(id, request, byRule: false, currentUser.UserName, cancellationToken);

    /// <summary>Rejestruje zakup kosztem według reguły.</summary>
    internal async Task RegisterByRuleAsync(Guid id, KsefPurchaseRule rule, string by,
        CancellationToken cancellationToken) =>
        await RegisterAsync(id, await rules.RequestAsync(rule, cancellationToken), byRule: true, by, cancellationToken);

    /// <summary>
    /// Records a failed rule registration on the purchase. A DomainException keeps its code and
    /// arguments; any other error becomes ksef_purchase_rule_failed with no arguments. Arguments
    /// are turned into strings with the invariant culture, and a missing purchase is ignored.
    /// </summary>
    internal Task NotByRuleAsync(Guid id, Exception error, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var purchase = await db.Purchases.SingleOrDefaultAsync(p => p.Id == id, ct);
            if (purchase is not null)
            {
                var (code, arguments) = error is DomainException e ? (e.Code, e.Arguments) : ("ksef_purchase_rule_failed", []);
                purchase.NotByRule(code, arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)!));
            }
        }, cancellationToken);

    private async Task<KsefPurchaseDto> RegisterAsync(Guid id, KsefRegisterCostRequest request,
        bool byRule, string by, CancellationToken cancellationToken)
    {
        // This untracked read is used only for the checks; the purchase is re-read with tracking
        // inside the unit of work below.
        var purchase = await db.Purchases.AsNoTracking().SingleOrDefaultAsync(
                p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(KsefPurchase), id);
        // Only a purchase in the New status can be registered, so a second registration or a
        // rejected purchase fails here.
        if (purchase.Status != KsefPurchaseStatus.New)
            throw new DomainException("ksef_purchase_decided", purchase.Status.ToString());
        // The comparison ignores case, so "pln" passes and any other currency is refused.
        if (!string.Equals(purchase.Currency, "PLN", StringComparison.OrdinalIgnoreCase))
            throw new DomainException("ksef_purchase_currency", purchase.Currency, purchase.InvoiceNumber);

        // The XML is obtained before the registration unit of work; on first use XmlAsync
        // downloads it and saves it in a separate unit of work.
        var xml = await XmlAsync(id, cancellationToken);
        // Z reguły tylko zwykła faktura (VAT lub UPR).
        var kind = byRule ? FaPurchaseReader.Kind(xml) : null;
        if (kind is not null and not ("VAT" or "UPR"))
            throw new DomainException("ksef_purchase_rule_kind", kind);

        await unitOfWork.ExecuteAsync(async ct =>
        {
            var tracked = await db.Purchases.SingleAsync(p => p.Id == id, ct);
            var parsed = FaPurchaseReader.Read(xml);
            // The deduction is resolved once from the request and the category, then set only on
            // lines whose VAT code carries VAT according to CostVat.HasVat.
            var deduction = KsefPurchaseRules.Deduction(request.Deduction, await rules.CategoryAsync(request.CategoryId, ct));
            foreach (var line in parsed.Lines.Where(l => Finance.Contracts.CostVat.HasVat(l.VatCode)))
                line.Deduction = deduction;
            // Dostawca z kartoteki po NIP sprzedawcy; bez dopasowania idą nazwa i NIP z faktury.
            var supplier = (await customers.FindByTaxIdsAsync([tracked.SellerNip], ct)).Values
                .SelectMany(m => m).FirstOrDefault(m => m.IsActive);
            // With an active supplier found, only its id is sent and the name and tax id stay
            // null; otherwise the invoice's name and NIP go through. The received date is today,
            // or the issue date if that is later. A due date earlier than the issue date is
            // dropped.
            var (documentId, documentNumber) = await costs.RegisterAsync(new SaveCostDocumentRequest
            {
                SupplierId = supplier?.Id,
                SupplierName = supplier is null ? tracked.SellerName : null,
                SupplierTaxId = supplier is null ? tracked.SellerNip : null,
                SupplierNumber = tracked.InvoiceNumber,
                IssueDate = tracked.IssueDate,
                ReceivedDate = calendar.Today < tracked.IssueDate ? tracked.IssueDate : calendar.Today,
                DueDate = parsed.DueDate is { } due && due >= tracked.IssueDate ? due : null,
                Description = request.Description,
                PointOfSaleId = request.PointOfSaleId,
                CategoryId = request.CategoryId,
                KsefNumber = tracked.KsefNumber,
                SplitPayment = parsed.SplitPayment,
                Lines = parsed.Lines
            }, ct);
            // The purchase is marked registered in the same unit of work that creates the cost
            // document.
            tracked.Registered(documentId, documentNumber, by, clock.GetUtcNow(), byRule);
            // A rule is stored only for manual registrations that ask for it, so rule-driven
            // registrations never create rules.
            if (request.Remember && !byRule)
                await rules.RememberAsync(tracked, request, ct);
        }, cancellationToken);
        return await GetAsync(id, cancellationToken);
    }

    /// <summary>
    /// Status checks and the reject reason handling are left to the entity's Reject; the current
    /// user and time are recorded.
    /// </summary>
    public Task RejectAsync(Guid id, KsefRejectRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var purchase = await db.Purchases.SingleOrDefaultAsync(p => p.Id == id, ct)
                ?? throw new NotFoundException(nameof(KsefPurchase), id);
            purchase.Reject(request.Reason, currentUser.UserName, clock.GetUtcNow());
        }, cancellationToken);

    public Task RestoreAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var purchase = await db.Purchases.SingleOrDefaultAsync(p => p.Id == id, ct)
                ?? throw new NotFoundException(nameof(KsefPurchase), id);
            purchase.Restore();
        }, cancellationToken);

    /// <summary>Wyszukiwanie po numerze KSeF — lokalne, bez zapytania do API.</summary>
    public async Task<KsefPurchaseDto?> FindAsync(string ksefNumber, CancellationToken cancellationToken)
    {
        // The number is trimmed and then matched exactly; a missing match yields null rather than
        // an exception.
        var number = ksefNumber.Trim();
        var found = await db.Purchases.AsNoTracking().SingleOrDefaultAsync(p =>
            p.KsefNumber == number, cancellationToken);
        return found is null ? null : Map(found);
    }

    /// <summary>XML faktury zakupowej — z bazy lub, gdy go jeszcze nie ma, z KSeF i do bazy.</summary>
    public async Task<string> XmlAsync(Guid id, CancellationToken cancellationToken)
    {
        var purchase = await db.Purchases.AsNoTracking().SingleOrDefaultAsync(
                p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(KsefPurchase), id);
        // A stored XML is returned without contacting KSeF.
        if (purchase.Xml is { } cached)
            return cached;

        // The download uses the seller NIP from the send service and the purchase's KSeF number.
        var xml = await gateway.DownloadAsync(await send.SellerNipAsync(cancellationToken),
            purchase.KsefNumber, cancellationToken);
        // The downloaded XML is attached in its own unit of work, so later calls read it from the
        // database.
        await unitOfWork.ExecuteAsync(async ct =>
        {
            (await db.Purchases.SingleAsync(p => p.Id == id, ct)).Downloaded(xml);
        }, cancellationToken);
        return xml;
    }

    /// <summary>
    /// Faktura zakupowa jako dokument przychodzący: dane z rekordu, linie i adresy
    /// odczytane z XML (dociąganego w razie potrzeby).
    /// </summary>
    public async Task<IncomingInvoiceDto> IncomingAsync(Guid id,
        CancellationToken cancellationToken)
    {
        var purchase = await db.Purchases.AsNoTracking().SingleOrDefaultAsync(
                p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(KsefPurchase), id);

        // XmlAsync reads the purchase again and may download the XML; the record read above
        // supplies the header values.
        var xml = await XmlAsync(id, cancellationToken);
        var parsed = FaPurchaseReader.Read(xml);
        // Totals come from Read and the detailed lines from ReadLines, so the XML is parsed twice.
        var lines = FaPurchaseReader.ReadLines(xml);
        var (sellerStreet, sellerPostalCode, sellerCity) = FaPurchaseReader.ReadSellerAddress(xml);

        // Taken is true for any status other than New, rejected purchases included.
        return new IncomingInvoiceDto("ksef", purchase.Id, purchase.SellerNip, purchase.SellerName,
            sellerStreet, sellerPostalCode, sellerCity,
            purchase.InvoiceNumber, purchase.IssueDate, parsed.DueDate, purchase.Currency,
            KsefNumber: purchase.KsefNumber,
            Net: purchase.Net, Vat: purchase.Vat, Gross: purchase.Gross,
            Totals: parsed.Lines, Lines: lines,
            Taken: purchase.Status != KsefPurchaseStatus.New)
        { SplitPayment = parsed.SplitPayment };
    }

    /// <summary>
    /// Z zakupu powstał ręczny dokument kosztu — zakup przechodzi na zarejestrowany.
    /// </summary>
    public async Task MarkTakenAsync(Guid id, Guid costDocumentId, string costDocumentNumber,
        CancellationToken cancellationToken)
    {
        // Marks the purchase as registered by hand, with byRule false and the current user,
        // against a cost document created elsewhere.
        var purchase = await db.Purchases.SingleOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(KsefPurchase), id);
        purchase.Registered(costDocumentId, costDocumentNumber, currentUser.UserName, clock.GetUtcNow(), false);
    }

    /// <summary>
    /// Message and ByRule are set through the initializer because they are not constructor
    /// arguments of the DTO.
    /// </summary>
    public static KsefPurchaseDto Map(KsefPurchase p) => new(p.Id, p.KsefNumber, p.InvoiceNumber,
        p.SellerNip, p.SellerName, p.IssueDate, p.Net, p.Vat, p.Gross, p.Currency, p.Status,
        p.CostDocumentId, p.CostDocumentNumber, p.RejectReason)
    { Message = p.Message, ByRule = p.ByRule };
}
