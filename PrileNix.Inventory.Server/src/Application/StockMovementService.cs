/*
 * Runs stock movement documents through creation, editing, deletion, posting and reverting of
 * posting, and applies every posting change to stock levels through a StockLedger that holds only
 * the document's warehouse-product pairs. Editing or deleting a posted document first reverts it
 * against the old lines, then changes or removes it, and edits post it again, so stock levels
 * follow the new content. Shared checks run before any change: warehouses must be active; products
 * must exist, be active and not be services; quantities must fit unit precision. Posting and
 * reverting are refused while a matching stocktaking is open. Changes are only staged in the
 * DbContext, each with a before/after history entry, and nothing here saves them.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>Жизненный цикл документов движения: создание, проведение и отмена
/// проведения. Общая логика проведения — и для собственных видов, и для
/// делегирования.</summary>
public sealed class StockMovementService(
    InventoryDbContext db,
    IProductCatalog products,
    INumberSequence numbers,
    IReferenceData dictionaries,
    IDocumentHistory history,
    WarehouseRules rules,
    IPluginSettings settings,
    TimeProvider clock)
{
    /// <summary>
    /// Updates a movement's warehouses, lines, note and receipt prices, keeping its type, and
    /// re-posts it if it was posted.
    /// </summary>
    public async Task UpdateAsync(Guid id, UpdateStockMovementRequest request,
        bool canChangePosted, CancellationToken cancellationToken = default)
    {
        var movement = await EditableAsync(id, canChangePosted, cancellationToken);
        // The snapshot is taken before any mutation so the history entry shows the old state.
        var before = Snapshot(movement);
        var wasPosted = movement.Status == StockMovementStatus.Posted;
        // Полный состав без родительских реквизитов.
        var lines = request.Lines
            .Select(l => new StockQuantity(l.ProductId, l.Quantity)).ToList();

        await EnsureWarehousesAsync([request.SourceWarehouseId, request.TargetWarehouseId], cancellationToken);
        // Only a transfer keeps a target here, and the warehouse rules run only when that target
        // actually changes, so an unchanged target is not checked again.
        var newTarget = movement.Type == StockMovementType.Transfer
            ? request.TargetWarehouseId : null;
        if (newTarget is { } target && target != movement.TargetWarehouseId)
            await rules.EnsureNewAsync([target], cancellationToken);

        // EnsureProductsAsync throws for any missing product, so the indexer lookups below cannot
        // miss.
        var found = await EnsureProductsAsync(lines.Select(l => l.ProductId), cancellationToken);
        await dictionaries.EnsurePrecisionAsync(
            lines.Select(l => (found[l.ProductId].UnitCode, l.Quantity, found[l.ProductId].Code)), cancellationToken);

        // Reverting must happen before Change, because the ledger undo is computed from the old
        // lines and warehouses.
        if (wasPosted) await RevertAsync(movement, cancellationToken);

        // Receipts drop the source warehouse, issues drop the target, and only receipts carry
        // prices. When a product appears on several priced lines, the first price wins: lines A@10
        // and A@12 give A→10.
        movement.Change(
            movement.Type is StockMovementType.Receipt ? null : request.SourceWarehouseId,
            movement.Type is StockMovementType.Issue ? null : request.TargetWarehouseId,
            lines,
            request.Note,
            movement.Type is StockMovementType.Receipt
                ? request.Lines.Where(l => l.UnitPrice is not null)
                    .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First().UnitPrice!.Value)
                : null);

        // Re-posting passes fromReservations false, so an edited document is posted without
        // consuming reservations.
        if (wasPosted) await PostAsync(movement, false, cancellationToken);
        history.Record("inventory.movement", movement.Id, movement.Number, "Changed", before, Snapshot(movement));
    }

    /// <summary>
    /// Deletes a movement, reverting its posting first when it is posted.
    /// </summary>
    public async Task DeleteAsync(Guid id, bool canChangePosted, CancellationToken cancellationToken = default,
        bool internalDocument = false)
    {
        // Passing ofDocument true means a movement whose IsInternal differs from internalDocument
        // is reported as not found.
        var movement = await EditableAsync(id, canChangePosted, cancellationToken, true, internalDocument);
        var before = Snapshot(movement);
        if (movement.Status == StockMovementStatus.Posted)
            await RevertAsync(movement, cancellationToken);
        db.StockMovements.Remove(movement);
        history.Record("inventory.movement", movement.Id, movement.Number, "Deleted", before, null);
    }

    /// <summary>
    /// Undoes a posted movement's effect on stock levels; the caller decides what happens to the
    /// document afterwards.
    /// </summary>
    public async Task RevertAsync(StockMovement movement, CancellationToken cancellationToken)
    {
        // A movement that another movement corrects through CorrectedMovementId cannot be
        // reverted.
        if (await db.StockMovements.AnyAsync(m => m.CorrectedMovementId == movement.Id, cancellationToken))
            throw new DomainException("movement_corrected", movement.Number);
        await EnsureNotCountedAsync(movement, cancellationToken);
        // OfType<Guid> drops the null side, so a receipt or issue loads levels for only one
        // warehouse.
        var ledger = await LoadLedgerAsync(
            new[] { movement.SourceWarehouseId, movement.TargetWarehouseId }.OfType<Guid>(),
            movement.Lines.Select(l => l.ProductId), cancellationToken);
        movement.Revert(ledger);
        // Records the ledger reports as Created are added to the context so they are inserted
        // together with the movement changes.
        db.StockLevels.AddRange(ledger.Created);
    }

    /// <summary>
    /// Builds the anonymous object stored in history. Format "N" gives 32 hex digits without
    /// hyphens, and only the first 8 are kept per product. Number and Type are not part of it.
    /// </summary>
    public static object Snapshot(StockMovement m) => new
    {
        m.Status, m.SourceWarehouseId, m.TargetWarehouseId, m.Note,
        Lines = m.Lines.Select(l => new
        {
            Product = l.ProductId.ToString("N")[..8],
            l.Quantity, l.UnitPrice, l.ValueChange,
        }).ToList(),
    };

    /// <summary>Изменение проведённого документа внутренних документов:
    /// отмена — замена строк — проведение в одной транзакции.</summary>
    internal async Task ChangeDocumentAsync(Guid id, IReadOnlyCollection<StockQuantity> lines,
        IReadOnlyDictionary<Guid, decimal> prices, string? note, CancellationToken cancellationToken)
    {
        var movement = await EditableAsync(id, canChangePosted: true, cancellationToken, ofDocument: true);
        var before = Snapshot(movement);
        // Unlike UpdateAsync, warehouses are neither re-checked nor changed here; only the
        // products and their precision are validated.
        var found = await EnsureProductsAsync(lines.Select(l => l.ProductId), cancellationToken);
        await dictionaries.EnsurePrecisionAsync(
            lines.Select(l => (found[l.ProductId].UnitCode, l.Quantity, found[l.ProductId].Code)), cancellationToken);

        var posted = movement.Status == StockMovementStatus.Posted;
        if (posted) await RevertAsync(movement, cancellationToken);
        // A null note keeps the existing note instead of clearing it.
        movement.Change(movement.SourceWarehouseId, movement.TargetWarehouseId, lines,
            note ?? movement.Note, prices);
        if (posted) await PostAsync(movement, false, cancellationToken);
        history.Record("inventory.movement", movement.Id, movement.Number, "Changed", before, Snapshot(movement));
    }

    /// <summary>Удаление проведённого документа внутренних документов: отмена
    /// проведения и удаление в одной транзакции.</summary>
    internal async Task DeleteDocumentAsync(Guid id, CancellationToken cancellationToken)
    {
        var movement = await EditableAsync(id, canChangePosted: true, cancellationToken, ofDocument: true);
        var before = Snapshot(movement);
        if (movement.Status == StockMovementStatus.Posted) await RevertAsync(movement, cancellationToken);
        db.StockMovements.Remove(movement);
        history.Record("inventory.movement", movement.Id, movement.Number, "Deleted", before, null);
    }

    /// <summary>
    /// Loads a movement for change. It throws NotFound when the id is missing or the internal flag
    /// does not match, and a domain error when the movement is posted and the caller may not change
    /// posted documents.
    /// </summary>
    private async Task<StockMovement> EditableAsync(Guid id, bool canChangePosted, CancellationToken cancellationToken,
        bool ofDocument = false, bool internalDocument = false)
    {
        // Lines are included because Revert, Post and Snapshot all read them.
        var movement = await db.StockMovements.Include(m => m.Lines)
            .SingleOrDefaultAsync(m => m.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(StockMovement), id);
        if (ofDocument && movement.IsInternal != internalDocument)
            throw new NotFoundException(nameof(StockMovement), id);
        if (movement.Status == StockMovementStatus.Posted && !canChangePosted)
            throw new DomainException("movement_posted_forbidden", movement.Number, movement.Type);
        return movement;
    }

    /// <summary>Создаёт документ движения с указанным составом.</summary>
    public async Task<StockMovement> CreateAsync(
        StockMovementType type,
        Guid? sourceWarehouseId,
        Guid? targetWarehouseId,
        IReadOnlyCollection<StockQuantity> lines,
        bool post,
        string? note = null,
        StockReference? reference = null,
        bool reservationsConsumed = false,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<Guid, decimal>? reserved = null,
        IReadOnlyDictionary<Guid, decimal>? prices = null,
        bool unrestricted = false,
        bool belowStock = false)
    {
        // Null warehouse ids are skipped by the check, so a receipt needs only a target and an
        // issue needs only a source.
        await EnsureWarehousesAsync([sourceWarehouseId, targetWarehouseId], cancellationToken);
        // Unrestricted callers bypass the warehouse rules but still pass the active-warehouse
        // check.
        if (!unrestricted)
            await rules.EnsureNewAsync([.. new[] { sourceWarehouseId, targetWarehouseId }.OfType<Guid>()], cancellationToken);
        var found = await EnsureProductsAsync(lines.Select(l => l.ProductId), cancellationToken);
        await dictionaries.EnsurePrecisionAsync(
            lines.Select(l => (found[l.ProductId].UnitCode, l.Quantity, found[l.ProductId].Code)), cancellationToken);
        // The number format gets the target warehouse's code for receipts and the source
        // warehouse's code for every other type.
        var number = await numbers.NextAsync(
            DocumentType(type),
            await NumberingAsync(type == StockMovementType.Receipt ? targetWarehouseId : sourceWarehouseId, cancellationToken),
            cancellationToken: cancellationToken);
        var movement = StockMovement.Create(number, type, sourceWarehouseId, targetWarehouseId, lines, clock.GetUtcNow(), note, reference, prices);
        // The movement is added before posting so that posting and the new document are staged in
        // the same unit of work.
        db.StockMovements.Add(movement);
        if (post) await PostAsync(movement, reservationsConsumed, cancellationToken, reserved, belowStock);
        return movement;
    }

    /// <summary>Проведение сохранённого черновика из клиента.</summary>
    public async Task<StockMovement> PostAsync(Guid movementId, CancellationToken cancellationToken = default)
    {
        // Loads the movement directly instead of through EditableAsync, so its current status is
        // not checked here.
        var movement = await db.StockMovements.Include(m => m.Lines)
            .SingleOrDefaultAsync(m => m.Id == movementId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockMovement), movementId);
        // Only the service check runs here; missing or inactive products are not re-validated.
        await EnsureGoodsAsync(movement.Lines.Select(l => l.ProductId), cancellationToken);
        await PostAsync(movement, false, cancellationToken);
        return movement;
    }

    /// <summary>
    /// Applies a movement to stock levels through a ledger loaded for its warehouse-product pairs.
    /// </summary>
    internal async Task PostAsync(StockMovement movement, bool fromReservations,
        CancellationToken cancellationToken, IReadOnlyDictionary<Guid, decimal>? reserved = null,
        bool belowStock = false)
    {
        await EnsureNotCountedAsync(movement, cancellationToken);
        var ledger = await LoadLedgerAsync(
            new[] { movement.SourceWarehouseId, movement.TargetWarehouseId }.OfType<Guid>(),
            movement.Lines.Select(l => l.ProductId), cancellationToken);
        // Складская настройка «разрешить уход остатков в минус».
        belowStock = belowStock || (await settings.GetAsync("inventory", cancellationToken))
            .Flag("issue.below_zero", false);
        // belowStock becomes true when the caller asks for it or when the "inventory" setting
        // "issue.below_zero" is set; the flag defaults to false.
        movement.Post(ledger, clock.GetUtcNow(), fromReservations, reserved, belowStock);
        db.StockLevels.AddRange(ledger.Created);
    }

    /// <summary>Проведение и отмена запрещены, пока по складам и товарам
    /// документа идёт инвентаризация.</summary>
    internal async Task EnsureNotCountedAsync(StockMovement movement, CancellationToken cancellationToken)
    {
        // Movements produced from a stocktaking itself skip the check, so that stocktaking can
        // post them.
        if (movement.ReferenceType == "inventory.stocktaking") return; // выведено из ведомости пересчёта
        var warehouses = new[] { movement.SourceWarehouseId, movement.TargetWarehouseId }.OfType<Guid>().ToList();
        var products = movement.Lines.Select(l => l.ProductId).Distinct().ToList();
        // A stocktaking blocks the movement when it is Open or Counted on one of its warehouses
        // and is either Full or has a line for any of its products. Only the first matching number
        // is reported.
        var counting = await db.Stocktakings.AsNoTracking()
            .Where(s => warehouses.Contains(s.WarehouseId) && (s.Status == StocktakingStatus.Open || s.Status == StocktakingStatus.Counted))
            .Where(s => s.Kind == StocktakingKind.Full || db.StocktakingLines
                .Any(l => l.StocktakingId == s.Id && products.Contains(l.ProductId)))
            .Select(s => s.Number)
            .FirstOrDefaultAsync(cancellationToken);
        if (counting is not null) throw new DomainException("stocktaking_in_progress", counting);
    }

    internal async Task<StockLedger> LoadLedgerAsync(IEnumerable<Guid> warehouseIds, IEnumerable<Guid> productIds,
        CancellationToken cancellationToken)
    {
        // Duplicates are removed before the Contains translations, so a transfer's product listed
        // twice queries once.
        var warehouses = warehouseIds.Distinct().ToList();
        var productList = productIds.Distinct().ToList();
        // Один запрос берёт только пары «склад × товар» документа. Уже
        // отслеживаемые записи EF отдаёт в текущем состоянии, а ещё не
        // сохранённые добавляются из Local.
        var levels = await db.StockLevels
            .Where(l => warehouses.Contains(l.WarehouseId) && productList.Contains(l.ProductId))
            .ToListAsync(cancellationToken);
        // Local supplies levels added earlier in the same unit of work, for example by a previous
        // posting that has not been saved yet.
        var local = db.StockLevels.Local
            .Where(l => warehouses.Contains(l.WarehouseId) && productList.Contains(l.ProductId));
        // EF returns the tracked instance for a queried row, so Union drops records present both
        // in the query result and in Local.
        return new StockLedger(levels.Union(local));
    }

    /// <summary>
    /// A null or unknown warehouse id matches no row and yields a context with a null Warehouse
    /// code.
    /// </summary>
    internal async Task<NumberingContext> NumberingAsync(Guid? warehouseId, CancellationToken cancellationToken)
    {
        // Формат номера может включать код склада.
        var code = await db.Warehouses.AsNoTracking()
            .Where(w => w.Id == warehouseId)
            .Select(w => w.Code)
            .FirstOrDefaultAsync(cancellationToken);
        return new NumberingContext { Warehouse = code };
    }

    internal async Task EnsureWarehousesAsync(IEnumerable<Guid?> warehouseIds,
        CancellationToken cancellationToken)
    {
        // Nulls and duplicates are dropped before counting. The count of active matches must equal
        // the number of distinct ids: [A, null] becomes [A], and an inactive A counts 0 ≠ 1, so it
        // throws. An empty list passes.
        var ids = warehouseIds.OfType<Guid>().Distinct().ToList();
        if (await db.Warehouses.CountAsync(w => ids.Contains(w.Id) && w.IsActive,
            cancellationToken) != ids.Count)
            throw new DomainException("warehouse_unknown");
    }

    internal async Task<IReadOnlyDictionary<Guid, ProductSnapshot>> EnsureProductsAsync(IEnumerable<Guid> productIds,
        CancellationToken cancellationToken)
    {
        var ids = productIds.Distinct().ToList();
        var found = await products.GetAsync(ids, cancellationToken);
        // Missing and inactive products raise the same error.
        if (ids.Any(id => !found.TryGetValue(id, out var p) || !p.IsActive))
            throw new DomainException("product_unknown");
        EnsureGoods(found.Values);
        return found;
    }

    internal async Task EnsureGoodsAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken)
    {
        // Ids the catalog does not return are simply ignored here.
        EnsureGoods((await products.GetAsync(productIds.Distinct(), cancellationToken)).Values);
    }

    private static void EnsureGoods(IEnumerable<ProductSnapshot> found)
    {
        // Only the code of the first service found is reported.
        if (found.FirstOrDefault(p => p.IsService) is { } service)
            throw new DomainException("product_is_service", service.Code);
    }

    /// <summary>
    /// Maps a movement type to its numbering and history document type; types not listed are
    /// resolved by InternalDocumentService, whose result is taken as non-null.
    /// </summary>
    internal static string DocumentType(StockMovementType type) => type switch
    {
        StockMovementType.Receipt => "inventory.receipt",
        StockMovementType.Issue => "inventory.issue",
        StockMovementType.Transfer => "inventory.transfer",
        StockMovementType.ReceiptCorrection => "inventory.receipt-correction",
        StockMovementType.IssueCorrection => "inventory.issue-correction",
        // Прочие виды — внутренние документы.
        _ => InternalDocumentService.DocumentType(type)!,
    };
}
