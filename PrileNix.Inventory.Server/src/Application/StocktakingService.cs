/*
 * Manages stocktaking sheets for one warehouse at a time. It opens a sheet with each product's
 * book quantity and last purchase price fixed at that moment, records counts singly or from an
 * imported text list, builds summaries and detail views, and approves or cancels sheets. Both
 * counting paths use ResolveAsync to turn an id, article code or barcode into a product and a
 * quantity multiplier. They then use the private CountAsync, which adds missing lines with their
 * own book quantity. Approval posts surpluses as one internal receipt and shortages as one
 * internal issue, then records both documents on the sheet. Only the public CountAsync calls
 * SaveChangesAsync; the other mutating methods only change tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Stocktaking sheets: opening a sheet, recording counts by code or barcode, importing counted lists and
/// approving the result, which becomes an ordinary internal complement or write-off document.
/// </summary>
public sealed class StocktakingService
{
    private readonly InventoryDbContext _db;
    private readonly InternalDocumentService _documents;
    private readonly IProductCatalog _catalog;
    private readonly INumberSequence _numbers;
    private readonly WarehouseRules _rules;
    private readonly StockMovementService _movements;
    private readonly ICurrentUser _user;
    private readonly TimeProvider _clock;

    public StocktakingService(InventoryDbContext db, InternalDocumentService documents, IProductCatalog catalog,
        INumberSequence numbers, WarehouseRules rules, StockMovementService movements, ICurrentUser user, TimeProvider clock)
    {
        _db = db;
        _documents = documents;
        _catalog = catalog;
        _numbers = numbers;
        _rules = rules;
        _movements = movements;
        _user = user;
        _clock = clock;
    }

    public async Task<Stocktaking> OpenAsync(OpenStocktakingRequest request, CancellationToken cancellationToken)
    {
        // Only active warehouses can be stocktaken; an inactive or unknown id gives the same
        // error.
        if (!await _db.Warehouses.AnyAsync(w => w.Id == request.WarehouseId && w.IsActive, cancellationToken))
            throw new DomainException("warehouse_unknown");

        // Both rule checks run before any sheet is read or a number is drawn, so a rejected
        // warehouse never consumes a sequence number.
        await _rules.EnsureNewAsync([request.WarehouseId], cancellationToken);
        await _rules.EnsureUserAsync(request.WarehouseId, cancellationToken);

        // Two live sheets of the same warehouse would count the same stock twice.
        var open = await _db.Stocktakings.Where(s => s.WarehouseId == request.WarehouseId
                && (s.Status == StocktakingStatus.Open || s.Status == StocktakingStatus.Counted))
            .Select(s => s.Number).FirstOrDefaultAsync(cancellationToken);
        // Both Open and Counted sheets block a new one, and the blocking sheet's number is passed
        // with the error.
        if (open is not null) throw new DomainException("stocktaking_already_open", open);

        // Book quantities come from this snapshot; a product without a stock level row later gets
        // book 0 through GetValueOrDefault.
        var levels = await _db.StockLevels.AsNoTracking().Where(l => l.WarehouseId == request.WarehouseId)
            .ToDictionaryAsync(l => l.ProductId, l => l.OnHand, cancellationToken);

        // A whole-warehouse inventory covers what is actually there; a partial one what the chosen
        // categories and the explicit additions name.
        List<Guid> productIds = request.Kind == StocktakingKind.Full
            ? levels.Where(l => l.Value != 0).Select(l => l.Key).ToList()
            : [.. (request.CategoryIds.Count == 0
                    ? []
                    : await _catalog.GetProductIdsInCategoriesAsync(request.CategoryIds, cancellationToken))
                .Concat(request.ProductIds).Distinct()];

        // A full sheet takes every product with non-zero OnHand, negatives included, while a
        // partial sheet ignores stock levels entirely. An empty category list skips the catalog
        // call, so only the explicit ids remain.
        var products = await _catalog.GetAsync(productIds, cancellationToken);
        // Ids the catalog does not return and service products are dropped; for example, from A, B
        // and C, where C is unknown and B is a service, only A stays.
        productIds = productIds.Where(id => products.TryGetValue(id, out var p) && !p.IsService).ToList();
        // Products without a purchase price get a null LastPrice, so their differences are never
        // valued.
        var prices = await _documents.LastPurchasePricesAsync(productIds, cancellationToken);

        // The number comes from the "inventory.stocktaking" sequence within the warehouse's
        // numbering scope. The sheet is only added to the context here, not saved.
        var stocktaking = Stocktaking.Open(
            await _numbers.NextAsync("inventory.stocktaking",
                await _movements.NumberingAsync(request.WarehouseId, cancellationToken), cancellationToken: cancellationToken),
            request.WarehouseId, request.Kind,
            request.Kind == StocktakingKind.Partial ? request.CategoryIds : [],
            productIds.ToDictionary(id => id, id => (book: levels.GetValueOrDefault(id),
                price: prices.TryGetValue(id, out var p) ? (decimal?)p : null)),
            request.Committee, request.Note, _user.UserName, _clock.GetUtcNow());
        _db.Stocktakings.Add(stocktaking);
        return stocktaking;
    }

    public async Task<IReadOnlyList<StocktakingSummaryDto>> ListAsync(
        Guid? warehouseId, StocktakingStatus? status, CancellationToken cancellationToken)
    {
        // Returns at most the 200 most recently opened sheets, after the optional warehouse and
        // status filters.
        var rows = await _db.Stocktakings.AsNoTracking().Include(s => s.Lines)
            .Where(s => warehouseId == null || s.WarehouseId == warehouseId)
            .Where(s => status == null || s.Status == status)
            .OrderByDescending(s => s.OpenedAt).Take(200).ToListAsync(cancellationToken);
        var warehouses = await _db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Code, cancellationToken);
        return rows.Select(s =>
        {
            // UncountedAsZero is nullable; only an explicit true makes uncounted lines final at
            // zero.
            var zero = s.UncountedAsZero == true;
            // Once a sheet is approved every line is treated as counted, because Final then
            // defines its result even without a count.
            var counted = s.Lines.Where(l => l.CountedQuantity is not null || s.Status == StocktakingStatus.Approved).ToList();
            var differing = counted.Where(l => s.Final(l, zero) != l.BookQuantity).ToList();
            // Value rounds away from zero at two decimals, so book 10, final 7 at price 2.345
            // gives -7.035, reported as -7.04. Lines without a price add 0 to the total, and an
            // unknown warehouse shows "?".
            return new StocktakingSummaryDto(s.Id, s.Number, s.WarehouseId, warehouses.GetValueOrDefault(s.WarehouseId) ?? "?",
                s.Kind, s.Status, s.OpenedAt, s.OpenedBy, s.Lines.Count, s.Lines.Count(l => l.CountedQuantity is not null),
                differing.Count, differing.Sum(l => Value(l, s.Final(l, zero)) ?? 0m));
        }).ToList();
    }

    public async Task<StocktakingDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // Split query, because Lines and Counts are two collection includes on the same sheet.
        var s = await _db.Stocktakings.AsNoTracking().AsSplitQuery().Include(x => x.Lines).Include(x => x.Counts)
            .SingleOrDefaultAsync(x => x.Id == id, cancellationToken) ?? throw new NotFoundException("Stocktaking", id);
        var warehouse = await _db.Warehouses.AsNoTracking().SingleAsync(w => w.Id == s.WarehouseId, cancellationToken);
        var products = await _catalog.GetAsync(s.Lines.Select(l => l.ProductId), cancellationToken);
        var ids = s.Lines.Select(l => l.ProductId).ToList();
        // Reserved quantities are only shown alongside; they play no part in the differences.
        var reserved = await _db.StockLevels.AsNoTracking().Where(l => l.WarehouseId == s.WarehouseId && ids.Contains(l.ProductId))
            .ToDictionaryAsync(l => l.ProductId, l => l.Reserved, cancellationToken);
        var approved = s.Status == StocktakingStatus.Approved;
        var zero = s.UncountedAsZero == true;
        var lines = s.Lines.Select(l =>
        {
            var product = products.GetValueOrDefault(l.ProductId);
            // An open sheet shows a final quantity only for counted lines. The lifted subtraction
            // then leaves the difference and value null for uncounted ones.
            var final = l.CountedQuantity ?? (approved ? s.Final(l, zero) : null);
            return new StocktakingLineDto(l.ProductId, product?.Code ?? "?", product?.Name ?? "?", product?.UnitCode ?? "",
                l.BookQuantity, l.CountedQuantity, final - l.BookQuantity,
                l.LastPrice, final is null ? null : Value(l, final.Value),
                reserved.GetValueOrDefault(l.ProductId), l.Added, l.CountTimes, l.LastCountedBy, l.LastCountedAt);
        }).OrderBy(l => l.ProductCode, StringComparer.CurrentCulture).ToList();

        // Only the 30 newest count events are returned.
        var counts = s.Counts.OrderByDescending(c => c.At).Take(30).Select(c =>
        {
            var product = products.GetValueOrDefault(c.ProductId);
            return new StocktakingCountDto(c.ProductId, product?.Code ?? "?", product?.Name ?? "?",
                c.Quantity, c.Mode, c.UserName, c.At);
        }).ToList();

        // Categories are stored as a comma-separated list of Guids; a malformed entry makes
        // Guid.Parse throw.
        return new StocktakingDto(s.Id, s.Number, s.WarehouseId, warehouse.Code, warehouse.Name, s.Kind, s.Status,
            s.Categories?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList() ?? [],
            s.Committee, s.Note, s.OpenedAt, s.OpenedBy, s.ApprovedAt, s.ApprovedBy, s.UncountedAsZero,
            s.ReceiptId, s.ReceiptNumber, s.IssueId, s.IssueNumber, lines, counts);
    }

    /// <summary>Records one scan or keyed count. The line is added when the article was not on the sheet.</summary>
    public async Task<StocktakingLineDto> CountAsync(Guid id, CountRequest request, CancellationToken cancellationToken)
    {
        var sheet = await LoadAsync(id, cancellationToken);
        // The keyed quantity is multiplied by the barcode's quantity, so scanning a barcode of 6
        // with quantity 2 records 12. Article codes and ids use 1.
        var (product, coefficient) = await ResolveAsync(request, cancellationToken)
            ?? throw new DomainException("stocktaking_code_unknown", request.Code ?? "");

        var line = await CountAsync(sheet, product, request.Quantity * coefficient, request.Mode, cancellationToken);
        // GetAsync reads the stored sheet, so the count is saved first (inside the request's transaction).
        await _db.SaveChangesAsync(cancellationToken);
        // The line is returned from the re-read view, so it carries product names, the difference
        // and the value.
        return (await GetAsync(id, cancellationToken)).Lines.First(l => l.ProductId == line.ProductId);
    }

    /// <summary>A hand-keyed sheet, one "code;quantity" line per article.</summary>
    public async Task<ImportCountsResultDto> ImportAsync(Guid id, string content, CancellationToken cancellationToken)
    {
        var sheet = await LoadAsync(id, cancellationToken);
        var counted = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var lines = 0;
        // Splitting on '\n' and trimming also handles "\r\n" files, and a leading byte order mark
        // is stripped from each line.
        foreach (var raw in content.Split('\n').Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0))
        {
            // Only the first ';', tab or comma separates, so "A1;1,5" and "A1,1,5" both give code
            // A1 and quantity text "1,5".
            var parts = raw.Split([';', '\t', ','], 2, StringSplitOptions.TrimEntries);
            // Rows without a separator, or with a zero, negative or unparsable quantity, are
            // skipped silently and not counted in lines.
            if (parts.Length < 2 || !TryQuantity(parts[1], out var quantity)) continue;
            lines++;
            var code = parts[0].Trim('"');
            // Codes repeated in any letter case are summed, so "a1;2" and "A1;3" apply 5 once,
            // under the first spelling.
            counted[code] = counted.GetValueOrDefault(code) + quantity;
        }

        var unknown = new List<string>();
        var applied = 0;
        foreach (var (code, quantity) in counted)
        {
            var resolved = await ResolveAsync(new CountRequest { Code = code }, cancellationToken);
            if (resolved is null) { unknown.Add(code); continue; }
            try
            {
                // Each summed total is applied in Set mode, whatever mode single counts use.
                await CountAsync(sheet, resolved.Value.Product, quantity * resolved.Value.Coefficient, CountMode.Set, cancellationToken);
                applied++;
            }
            catch (DomainException e) when (e.Code is "stocktaking_product_outside" or "product_is_service" or "stocktaking_quantity_invalid")
            {
                // Only these three rejections are reported with the unknown codes; any other
                // DomainException stops the import with earlier counts still tracked.
                unknown.Add(code);
            }
        }
        return new ImportCountsResultDto(lines, applied, unknown);
    }

    /// <summary>
    /// The sheet decides on its own whether the counted flag may change.
    /// </summary>
    public async Task MarkCountedAsync(Guid id, bool counted, CancellationToken cancellationToken)
        => (await LoadAsync(id, cancellationToken)).MarkCounted(counted);

    /// <summary>
    /// Closes the sheet and turns the differences into movements — a surplus becomes a complement, a
    /// shortage a write-off — both created and posted as internal documents.
    /// </summary>
    public async Task ApproveAsync(Guid id, bool uncountedAsZero, CancellationToken cancellationToken)
    {
        var sheet = await LoadAsync(id, cancellationToken);
        // IsActive is the sheet's own check; an approved or cancelled sheet cannot be approved
        // again.
        if (!sheet.IsActive) throw new DomainException("stocktaking_not_open", sheet.Number);

        var reference = new StockReference("inventory.stocktaking", sheet.Id, sheet.Number);
        // Each line's delta is its final quantity minus its book quantity; lines with delta 0
        // produce no document lines.
        var differences = sheet.Lines.Select(l => (line: l, delta: sheet.Final(l, uncountedAsZero) - l.BookQuantity))
            .Where(x => x.delta != 0).ToList();

        (Guid Id, string Number)? receipt = null;
        // Surplus deltas are positive and become receipt quantities as they are.
        var surplus = differences.Where(d => d.delta > 0).ToList();
        if (surplus.Count > 0)
        {
            var document = await _documents.CreateAsync(Document(sheet, StockMovementType.InternalReceipt,
                surplus.Select(d => (d.line, d.delta))), true, cancellationToken, reference);
            receipt = (document.Id, document.Number);
        }

        (Guid Id, string Number)? issue = null;
        // Shortages are negated, so book 10 with final 7 gives delta -3 and an issue line for 3.
        var shortage = differences.Where(d => d.delta < 0).ToList();
        if (shortage.Count > 0)
        {
            var document = await _documents.CreateAsync(Document(sheet, StockMovementType.InternalIssue,
                shortage.Select(d => (d.line, -d.delta))), true, cancellationToken, reference);
            issue = (document.Id, document.Number);
        }

        // A side without differences leaves its document null, so a sheet that matches the book is
        // approved with neither document.
        sheet.Approve(uncountedAsZero, _user.UserName, _clock.GetUtcNow(), receipt, issue);
    }

    /// <summary>
    /// Like MarkCountedAsync, the entity enforces which states may be cancelled.
    /// </summary>
    public async Task CancelAsync(Guid id, CancellationToken cancellationToken)
        => (await LoadAsync(id, cancellationToken)).Cancel(_user.UserName, _clock.GetUtcNow());

    /// <summary>
    /// Both documents carry the sheet number as their note, are posted immediately, and are valued
    /// at each line's last purchase price, which may be null.
    /// </summary>
    private static SaveInternalDocumentRequest Document(Stocktaking sheet, StockMovementType type,
        IEnumerable<(StocktakingLine line, decimal quantity)> lines) => new()
    {
        Type = type,
        WarehouseId = sheet.WarehouseId,
        ReasonCode = "INW",
        Note = sheet.Number ?? "",
        Post = true,
        Lines = [.. lines.Select(x => new InternalDocumentLineRequest
        {
            ProductId = x.line.ProductId,
            Quantity = x.quantity,
            UnitPrice = x.line.LastPrice
        })],
    };

    private async Task<StocktakingLine> CountAsync(Stocktaking sheet, ProductSnapshot product, decimal quantity,
        CountMode mode, CancellationToken cancellationToken)
    {
        if (product.IsService) throw new DomainException("product_is_service", product.Code);

        // For a product already on the sheet, the book is left at its default, since the existing
        // line keeps its own snapshot. A new product reads OnHand, defaulting to 0 when there is
        // no level row, plus its last price.
        var book = sheet.Lines.Any(l => l.ProductId == product.Id) ? default
            : (await _db.StockLevels.AsNoTracking().Where(l => l.WarehouseId == sheet.WarehouseId && l.ProductId == product.Id)
                    .Select(l => (decimal?)l.OnHand).FirstOrDefaultAsync(cancellationToken) ?? 0m,
                await _documents.LastPurchasePricesAsync([product.Id], cancellationToken) is var prices
                && prices.TryGetValue(product.Id, out var price) ? (decimal?)price : null);

        var countBefore = sheet.Lines.Count;
        // The book is passed as a factory, so the sheet receives it only where it needs it to
        // create a line.
        var line = sheet.Count(product.Id, quantity, mode, _user.UserName, _clock.GetUtcNow(), () => book);
        // A line that the sheet appended is registered with the context explicitly; a count on an
        // existing line adds nothing.
        if (sheet.Lines.Count > countBefore) _db.StocktakingLines.Add(line);
        return line;
    }

    /// <summary>Finds the counted product by its id, its article code or a barcode, with the barcode's quantity.</summary>
    private async Task<(ProductSnapshot Product, decimal Coefficient)?> ResolveAsync(
        CountRequest request, CancellationToken cancellationToken)
    {
        // A given ProductId takes precedence over Code. An unknown id returns null without trying
        // the code.
        if (request.ProductId is { } productId)
        {
            if (!(await _catalog.GetAsync([productId], cancellationToken)).TryGetValue(productId, out var product)) return null;
            return (product, 1m);
        }

        if (string.IsNullOrWhiteSpace(request.Code)) return null;
        var code = request.Code.Trim();

        // The article code is tried before the barcode.
        if (await _catalog.FindByCodeAsync(code, cancellationToken) is { } byCode) return (byCode, 1m);

        // A barcode match carries the quantity of one scan; a code matching neither returns null.
        return await _catalog.FindByBarcodeAsync(code, cancellationToken) is { } match
            ? (match.Product, match.Quantity) : null;
    }

    /// <summary>
    /// Loads a tracked sheet with its lines but without its count history, which the mutating paths
    /// do not read.
    /// </summary>
    private async Task<Stocktaking> LoadAsync(Guid id, CancellationToken cancellationToken)
        => await _db.Stocktakings.Include(s => s.Lines).SingleOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new NotFoundException("Stocktaking", id);

    /// <summary>The difference valued at the line's last purchase price.</summary>
    private static decimal? Value(StocktakingLine line, decimal final)
        => line.LastPrice is { } price ? Math.Round((final - line.BookQuantity) * price, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Commas become dots before invariant parsing, so "1,5" reads as 1.5, while "1.234,5" fails.
    /// Only quantities above zero are accepted.
    /// </summary>
    private static bool TryQuantity(string text, out decimal quantity) =>
        decimal.TryParse(text.Trim().Trim('"').Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out quantity) && quantity > 0;
}
