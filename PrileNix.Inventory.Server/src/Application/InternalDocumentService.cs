/*
 * Manual warehouse documents (internal receipts, internal issues, write-offs, repacks and opening
 * balances) are created, edited, posted, deleted, listed and summarised here, along with their
 * photos and reason codes. Create and update go through PrepareAsync, which validates the request,
 * prices the lines and resolves the reason, cost center, order and employee into details.
 * StockMovementService does the posting, reverting and deleting. The shared DbContext tracks every
 * change, and nothing here calls SaveChanges. The write-off permission check runs first in every
 * document operation.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>Ручные складские документы — поступление, расход, списание, перепаковка, начальные остатки.</summary>
public sealed class InternalDocumentService(
    InventoryDbContext db,
    StockMovementService movements,
    INumberSequence numbers,
    IReferenceData dictionaries,
    IDocumentHistory history,
    WarehouseRules rules,
    IUserDirectory users,
    IImageStore images,
    TimeProvider clock,
    IEnumerable<IInternalDocumentLinks> links)
{
    /// <summary>Создаёт документ и сразу проводит, если это указано в запросе.</summary>
    public async Task<StockMovement> CreateAsync(SaveInternalDocumentRequest request, bool canWriteOff,
        CancellationToken cancellationToken, StockReference? reference = null)
    {
        // The permission check comes before any lookup, so a caller without write-off rights fails
        // before validation or numbering.
        EnsureAllowed(request.Type, canWriteOff);
        // Warehouse checks run only when no reference is given; a document created with a
        // reference skips them.
        if (reference is null)
        {
            await rules.EnsureNewAsync([request.WarehouseId], cancellationToken);
            await rules.EnsureUserAsync(request.WarehouseId, cancellationToken);
        }
        var (lines, details) = await PrepareAsync(request, cancellationToken);
        // The number comes from a sequence keyed by the document-type string and the warehouse's
        // numbering, and is taken only after PrepareAsync succeeds.
        var number = await numbers.NextAsync(
            DocumentType(request.Type),
            await movements.NumberingAsync(request.WarehouseId, cancellationToken), null, cancellationToken);
        var movement = StockMovement.CreateInternal(number, request.Type, request.WarehouseId, lines, details,
            clock.GetUtcNow(), request.Note, reference);
        // The movement is added to the context before posting, so PostAsync works on a tracked
        // entity.
        db.StockMovements.Add(movement);
        if (request.Post)
            await movements.PostAsync(movement, false, cancellationToken);
        // History is recorded after the optional posting, so the snapshot shows the document's
        // final status.
        history.Record("inventory.movement", movement.Id, movement.Number, "Created", null,
            StockMovementService.Snapshot(movement));
        return movement;
    }

    /// <summary>Изменяет документ. Проведённый — сторнируется и проводится заново.</summary>
    public async Task UpdateAsync(Guid id, SaveInternalDocumentRequest request,
        bool canWriteOff, bool canChangePosted, CancellationToken cancellationToken)
    {
        var movement = await LoadAsync(id, cancellationToken);
        EnsureAllowed(movement.Type, canWriteOff);
        // Only manually created movements can be edited here; a movement produced from another
        // document is rejected with its number.
        if (!movement.IsManual) throw new DomainException("movement_from_document", movement.Number);
        if (movement.Status == StockMovementStatus.Posted && !canChangePosted) throw new ForbiddenException();
        // The stored type overrides the requested one, so an update never changes the type and the
        // reason is checked against the existing type.
        request.Type = movement.Type;
        var (lines, details) = await PrepareAsync(request, cancellationToken);
        // The snapshot is taken before reverting and changing, so history holds the old state next
        // to the new one.
        var before = StockMovementService.Snapshot(movement);
        var posted = movement.Status == StockMovementStatus.Posted;
        // Reverting must happen while the movement still holds its old lines, so stock effects are
        // undone with the original quantities; then the new lines are posted.
        if (posted) await movements.RevertAsync(movement, cancellationToken);
        movement.ChangeInternal(request.WarehouseId, lines, details, request.Note);
        if (posted) await movements.PostAsync(movement, false, cancellationToken);
        history.Record("inventory.movement", movement.Id, movement.Number, "Changed",
            before, StockMovementService.Snapshot(movement));
    }

    /// <summary>Проводит черновик.</summary>
    public async Task PostAsync(Guid id, bool canWriteOff, CancellationToken cancellationToken)
    {
        var movement = await LoadAsync(id, cancellationToken);
        EnsureAllowed(movement.Type, canWriteOff);
        await movements.PostAsync(movement, false, cancellationToken);
    }

    /// <summary>Отменяет проведение и удаляет документ.</summary>
    public async Task DeleteAsync(Guid id, bool canWriteOff, bool canChangePosted,
        CancellationToken cancellationToken)
    {
        // LoadAsync here enforces that the movement exists and is internal, and supplies the type
        // for the permission check; the deletion itself reloads by id.
        EnsureAllowed((await LoadAsync(id, cancellationToken)).Type, canWriteOff);
        await movements.DeleteAsync(id, canChangePosted, cancellationToken, true);
    }

    /// <summary>Добавляет фото списания.</summary>
    public async Task<MovementPhotoDto> AddPhotoAsync(Guid id, string dataUrl, bool canWriteOff,
        CancellationToken cancellationToken)
    {
        var m = await LoadAsync(id, cancellationToken);
        // Photos are accepted only on write-offs; the type check runs before the permission check.
        if (m.Type != StockMovementType.WriteOff) throw new DomainException("movement_photo_not_allowed");
        EnsureAllowed(m.Type, canWriteOff);
        // At most 20 photos per movement; the count comes from the database, so photos added to
        // the context but not yet saved are not counted.
        if (await db.MovementPhotos.CountAsync(p => p.MovementId == id, cancellationToken) >= 20)
            throw new DomainException("movement_too_many_photos", 20);
        // The data URL is decoded first, and the image store returns three sizes, which are stored
        // as the photo's three references.
        var saved = await images.SaveAsync(Decode(dataUrl), cancellationToken);
        var photo = new MovementPhoto(id, saved.Large, saved.Medium, saved.Small, clock.GetUtcNow());
        db.MovementPhotos.Add(photo);
        return new MovementPhotoDto(photo.Id, photo.Large, photo.Medium, photo.Small);
    }

    /// <summary>Удаляет фото.</summary>
    public async Task RemovePhotoAsync(Guid id, Guid photoId, bool canWriteOff, CancellationToken cancellationToken)
    {
        EnsureAllowed((await LoadAsync(id, cancellationToken)).Type, canWriteOff);
        // The photo must belong to the given movement; an id belonging to another movement gives
        // not-found.
        var photo = await db.MovementPhotos.SingleOrDefaultAsync(p => p.Id == photoId && p.MovementId == id,
            cancellationToken) ?? throw new NotFoundException(nameof(MovementPhoto), photoId);
        db.MovementPhotos.Remove(photo);
    }

    /// <summary>Список документов.</summary>
    public async Task<List<StockMovement>> ListAsync(StockMovementType? type, Guid? warehouseId, string? reasonCode,
        Guid? costCenterId, Guid? employeeId, DateOnly? from, DateOnly? to, IBusinessCalendar calendar,
        CancellationToken cancellationToken)
    {
        // Without a type filter, all internal types are included, so non-internal movements never
        // appear in the list.
        var types = type is null ? [.. InternalStockDocuments.Types] : new List<StockMovementType>(1) { type.Value };
        var q = db.StockMovements.AsNoTracking().Include(m => m.Lines)
            .Where(m => types.Contains(m.Type));
        // A warehouse matches as either source or target.
        if (warehouseId is { } warehouse) q = q.Where(m => m.SourceWarehouseId == warehouse || m.TargetWarehouseId == warehouse);
        if (!string.IsNullOrWhiteSpace(reasonCode)) q = q.Where(m => m.ReasonCode == reasonCode);
        if (costCenterId is { } center) q = q.Where(m => m.CostCenterId == center);
        if (employeeId is { } employee) q = q.Where(m => m.EmployeeId == employee);
        // Drafts have no PostedAt, so they are filtered by creation time instead.
        if (from is { } f) { var at = calendar.StartOf(f).ToUniversalTime(); q = q.Where(m => (m.PostedAt ?? m.CreatedAt) >= at); }
        // The upper bound is the start of the day after the to date and is exclusive, so the whole
        // to day is included.
        if (to is { } t) { var at = calendar.StartOf(t.AddDays(1)).ToUniversalTime(); q = q.Where(m => (m.PostedAt ?? m.CreatedAt) < at); }
        // At most 500 documents are returned, newest by creation first.
        return await q.OrderByDescending(m => m.CreatedAt).Take(500).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Итоги по проведённым внутренним документам за период, с разбивкой по типу, причине
    /// и центру затрат. При <paramref name="allTypes"/> учитываются все внутренние типы,
    /// иначе — только расход и списание.
    /// </summary>
    public async Task<IReadOnlyList<InternalSummaryRowDto>> SummaryAsync(DateOnly from, DateOnly to,
        Guid? warehouseId, bool allTypes, IBusinessCalendar calendar, CancellationToken cancellationToken)
    {
        var start = calendar.StartOf(from).ToUniversalTime();
        // With from and to both on one day, the range runs from that day's start up to the next
        // day's start.
        var end = calendar.StartOf(to.AddDays(1)).ToUniversalTime();
        var types = allTypes
            ? [.. InternalStockDocuments.Types]
            : new List<StockMovementType> { StockMovementType.InternalIssue, StockMovementType.WriteOff };
        // Only posted documents count, filtered by posting time in the half-open range.
        var documents = await db.StockMovements.AsNoTracking().Include(m => m.Lines)
            .Where(m => types.Contains(m.Type) && m.Status == StockMovementStatus.Posted
                && m.PostedAt >= start && m.PostedAt < end)
            .Where(m => warehouseId == null || m.SourceWarehouseId == warehouseId || m.TargetWarehouseId == warehouseId)
            .ToListAsync(cancellationToken);
        // All reasons are loaded, inactive ones too, so old documents still show a reason name.
        var reasons = await db.MovementReasons.AsNoTracking()
            .ToDictionaryAsync(r => r.Code, r => r.Name, cancellationToken);
        // Quantity counts lines without the Incoming flag. That flag is set only on incoming
        // repack lines, so other types count all lines and repacks count only outgoing ones. Rows
        // are sorted by type, then by value from highest.
        return documents.GroupBy(m => (m.Type, m.ReasonCode, m.CostCenterName))
            .Select(g => new InternalSummaryRowDto(g.Key.Type, g.Key.ReasonCode,
                g.Key.ReasonCode is null ? null : reasons.GetValueOrDefault(g.Key.ReasonCode), g.Key.CostCenterName,
                g.Count(), g.Sum(m => m.Lines.Where(l => !l.Incoming).Sum(l => l.Quantity)), g.Sum(Value)))
            .OrderBy(r => r.Type).ThenByDescending(r => r.Value).ToList();
    }

    /// <summary>
    /// Денежный итог документа: сумма строк по цене с округлением до копеек;
    /// у перепаковки учитываются только выбывающие строки.
    /// </summary>
    public static decimal Value(StockMovement movement) => movement.Lines
        .Where(l => movement.Type != StockMovementType.Repack || !l.Incoming)
        .Sum(l => l.UnitPrice is { } price ? Math.Round(l.Quantity * price, 2, MidpointRounding.AwayFromZero) : 0m);

    /// <summary>Причины ручных документов.</summary>
    public async Task<IReadOnlyList<MovementReasonDto>> ReasonsAsync(CancellationToken cancellationToken)
    {
        // Sorting runs in the database and the mapping to DTOs runs in memory.
        return (await db.MovementReasons.AsNoTracking().OrderBy(r => r.Order).ThenBy(r => r.Code)
            .ToListAsync(cancellationToken))
            .Select(r => new MovementReasonDto(r.Code, r.Name, r.TypeList, r.IsActive, r.Order)).ToList();
    }

    /// <summary>Создаёт или изменяет причину.</summary>
    public async Task SaveReasonAsync(SaveMovementReasonRequest request, CancellationToken cancellationToken)
    {
        // Codes are stored trimmed and upper-cased; PrepareAsync normalises the same way before
        // looking a reason up.
        var code = request.Code.Trim().ToUpperInvariant();
        var reason = await db.MovementReasons.SingleOrDefaultAsync(r => r.Code == code, cancellationToken);
        if (reason is null)
        {
            reason = new MovementReason { Code = code };
            db.MovementReasons.Add(reason);
        }
        reason.Name = request.Name.Trim();
        // Only internal types are kept, without duplicates, and they are stored as a
        // comma-separated string; an empty selection gives an empty string.
        reason.Types = string.Join(',', request.Types.Where(InternalStockDocuments.IsInternal).Distinct());
        reason.IsActive = request.IsActive;
        reason.Order = request.Order;
    }

    /// <summary>Удаляет причину; использованную в документах отключает.</summary>
    public async Task DeleteReasonAsync(string code, CancellationToken cancellationToken)
    {
        // The code is matched as given, without normalisation.
        var reason = await db.MovementReasons.SingleOrDefaultAsync(r => r.Code == code, cancellationToken)
            ?? throw new NotFoundException(nameof(MovementReason), code);
        // A reason referenced by any movement, in any status, is only deactivated so existing
        // documents keep it; otherwise it is removed.
        if (await db.StockMovements.AnyAsync(m => m.ReasonCode == code, cancellationToken))
            reason.IsActive = false;
        else
            db.MovementReasons.Remove(reason);
    }

    /// <summary>Последняя цена закупки по каждой позиции из проведённых поступлений.</summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> LastPurchasePricesAsync(IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken)
    {
        // Every matching priced line from posted receipts is loaded, and the latest one is picked
        // in memory.
        var rows = await (from m in db.StockMovements.AsNoTracking()
            from l in m.Lines
            where m.Type == StockMovementType.Receipt && m.Status == StockMovementStatus.Posted
                && l.UnitPrice != null && productIds.Contains(l.ProductId)
            select new { l.ProductId, l.UnitPrice, m.PostedAt }).ToListAsync(cancellationToken);
        // Products with no posted, priced receipt are absent from the result, so callers must
        // treat a missing key as no known price.
        return rows.GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.PostedAt).First().UnitPrice!.Value);
    }

    /// <summary>
    /// Validates the request and builds the priced lines and resolved details for both create and
    /// update, without touching the movement itself.
    /// </summary>
    private async Task<(List<InternalLineData> Lines, InternalDetails Details)> PrepareAsync(
        SaveInternalDocumentRequest request, CancellationToken cancellationToken)
    {
        await movements.EnsureWarehousesAsync([request.WarehouseId], cancellationToken);
        // The returned lookup is indexed by every line's product id, so unknown products must fail
        // here before the precision check reads them.
        var found = await movements.EnsureProductsAsync(request.Lines.Select(l => l.ProductId), cancellationToken);
        await dictionaries.EnsurePrecisionAsync(
            request.Lines.Select(l => (found[l.ProductId].UnitCode, l.Quantity, found[l.ProductId].Code)),
            cancellationToken);
        string? reasonCode = null;
        if (!string.IsNullOrWhiteSpace(request.ReasonCode))
        {
            var code = request.ReasonCode.Trim().ToUpperInvariant();
            var reason = await db.MovementReasons.AsNoTracking().SingleOrDefaultAsync(r => r.Code == code,
                cancellationToken);
            // An inactive reason, or one not allowed for this document type, is reported as
            // unknown, just like a missing one.
            if (reason is null || !reason.IsActive || !reason.TypeList.Contains(request.Type))
                throw new DomainException("movement_reason_unknown", code);
            reasonCode = code;
        }
        else if (InternalStockDocuments.NeedsReason(request.Type))
            throw new DomainException("movement_reason_required");
        // Last purchase prices are used as the fallback for every line that doesn't keep its own
        // price.
        var last = await LastPurchasePricesAsync(request.Lines.Select(l => l.ProductId).Distinct().ToList(), cancellationToken);
        var repack = request.Type == StockMovementType.Repack;
        var lines = request.Lines.Select(l =>
        {
            // Входящая строка берёт свою цену; иначе — последнюю закупочную цену позиции.
            decimal? price = (repack ? l.Incoming : InternalStockDocuments.IsIncoming(request.Type)) && l.UnitPrice is { } given
                ? given
                : last.TryGetValue(l.ProductId, out var known) ? known : (decimal?)null;
            // The Incoming flag on stored lines is true only for incoming repack lines.
            return new InternalLineData(l.ProductId, l.Quantity, price, repack && l.Incoming);
        }).ToList();
        // Входящие строки перепаковки без цены получают стоимость выбывающих строк.
        if (repack)
        {
            // Outgoing lines without a price contribute zero: for 10 units at 2.5 the value is 25.
            var value = lines.Where(l => !l.Incoming).Sum(l => l.Quantity * l.UnitPrice ?? 0m);
            // Only incoming lines whose request line gave no price get the derived price; the
            // request line is found by product id and the incoming flag.
            var unpriced = lines.Where(l => l.Incoming && request.Lines.First(r => r.ProductId == l.ProductId && r.Incoming).UnitPrice is null).ToList();
            var quantity = unpriced.Sum(l => l.Quantity);
            // The guard avoids dividing by zero when every incoming line has its own price or the
            // quantities sum to zero.
            if (quantity > 0)
            {
                // The price is the outgoing value spread over the unpriced quantity at four
                // places: 25 over 3 + 4 units gives 3.5714.
                var price = Math.Round(value / quantity, 4, MidpointRounding.AwayFromZero);
                lines = lines.Select(l => unpriced.Contains(l) ? l with { UnitPrice = price } : l).ToList();
            }
        }
        string? costCenterName = null;
        string? orderName = null;
        Guid? orderId = null;
        // The first link source that knows the cost center supplies its name; if none does, the
        // request is rejected.
        if (request.CostCenterId is { } center)
            costCenterName = await FirstAsync(l => l.CostCenterNameAsync(center, cancellationToken))
                ?? throw new DomainException("cost_center_unknown");
        if (!string.IsNullOrWhiteSpace(request.OrderNumber))
        {
            InternalLinkOption? link = null;
            foreach (var source in links)
                if ((link = await source.FindOrderAsync(request.OrderNumber.Trim(), cancellationToken)) is not null) break;
            if (link is null) throw new DomainException("order_unknown", request.OrderNumber.Trim());
            (orderId, orderName) = (link.Id, link.Name);
        }
        string? employeeName = null;
        // The employee is looked up among all users, not just active ones, so past employees stay
        // valid on edits.
        if (request.EmployeeId is { } employee)
            employeeName = (await users.GetUsersAsync(cancellationToken)).FirstOrDefault(u => u.Id == employee)?.DisplayName
                ?? throw new DomainException("user_unknown");
        var details = new InternalDetails(reasonCode, request.CostCenterId, costCenterName, request.EmployeeId,
            employeeName, orderId, orderName, request.ProtocolDescription, request.ProtocolPersons);
        return (lines, details);
    }

    /// <summary>
    /// Asks each link source in order and returns the first non-null name; with no sources or no
    /// match it returns null.
    /// </summary>
    private async Task<string?> FirstAsync(Func<IInternalDocumentLinks, Task<string?>> read)
    {
        foreach (var link in links)
            if (await read(link) is { } name) return name;
        return null;
    }

    /// <summary>Загружает внутренний документ.</summary>
    private async Task<StockMovement> LoadAsync(Guid id, CancellationToken cancellationToken)
    {
        // The movement is loaded with tracking and with its lines, so changes made by callers are
        // persisted with the context.
        var m = await db.StockMovements.Include(m => m.Lines)
            .SingleOrDefaultAsync(m => m.Id == id, cancellationToken) ?? throw new NotFoundException(nameof(StockMovement), id);
        if (!m.IsInternal) throw new DomainException("movement_not_internal", m.Number);
        return m;
    }

    /// <summary>Варианты связей для фильтров и форм.</summary>
    public async Task<InternalOptionsDto> OptionsAsync(CancellationToken cancellationToken)
    {
        // Cost centers from all link sources are concatenated in source order without removing
        // duplicates.
        var centers = new List<InternalOptionDto>();
        foreach (var link in links)
            centers.AddRange((await link.CostCentersAsync(cancellationToken))
                .Select(c => new InternalOptionDto(c.Id, c.Name)));
        // Only active users are offered, sorted case-insensitively by display name in the current
        // culture.
        var people = (await users.GetUsersAsync(cancellationToken)).Where(u => u.Active)
            .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new InternalOptionDto(u.Id, u.DisplayName)).ToList();
        return new InternalOptionsDto(centers, people);
    }

    /// <summary>
    /// Only write-offs need the extra permission; all other types pass.
    /// </summary>
    private static void EnsureAllowed(StockMovementType type, bool canWriteOff)
    {
        if (type == StockMovementType.WriteOff && !canWriteOff) throw new ForbiddenException();
    }

    /// <summary>
    /// Maps each internal type to its numbering key; any other type throws, which also stops
    /// CreateAsync before a number is taken.
    /// </summary>
    internal static string DocumentType(StockMovementType type) => type switch
    {
        StockMovementType.InternalReceipt => "inventory.internal-receipt",
        StockMovementType.InternalIssue => "inventory.internal-issue",
        StockMovementType.WriteOff => "inventory.write-off",
        StockMovementType.Repack => "inventory.repack",
        StockMovementType.OpeningBalance => "inventory.opening-balance",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Accepts only a data URL with a "data:" prefix whose header before the first comma ends in
    /// ";base64"; the rest is decoded as base64.
    /// </summary>
    private static byte[] Decode(string? dataUrl)
    {
        var separator = dataUrl?.IndexOf(',') ?? -1;
        if (dataUrl is null || !dataUrl.StartsWith("data:", StringComparison.Ordinal) || separator < 0 ||
            !dataUrl[..separator].EndsWith(";base64", StringComparison.Ordinal))
            throw new DomainException("image_invalid", 15);
        // Bad base64 raises the same domain error as a malformed header.
        try { return Convert.FromBase64String(dataUrl[(separator + 1)..]); }
        catch (FormatException) { throw new DomainException("image_invalid", 15); }
    }
}
