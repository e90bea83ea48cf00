/*
 * Keeps cost documents, the purchase invoices of a finance ledger, together with the settlement
 * each one creates, and serves their list entries, cards, attachments, categories and monthly
 * totals. Every write runs inside unitOfWork.ExecuteAsync on the shared FinanceDbContext. The
 * methods that change a cost first pass it through SettlementOfAsync, which refuses any cost whose
 * settlement already has allocations. Creation and change both go through ResolveAsync, for
 * supplier, dates and allocation, and RequireUniqueAsync, for duplicates, before the domain object
 * is touched. The bulk change builds one plan in PlanChangeAsync, read untracked for the preview
 * and tracked for the change itself, so both apply the same skip rules.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>Cost documents: the list, the card of one, registration, change and removal, their attachment,
/// the cost categories and the summary of a month.</summary>
public sealed class CostService(
    FinanceDbContext db,
    IUnitOfWork unitOfWork,
    INumberSequence numbers,
    ICustomerLookup customers,
    IPointOfSaleDirectory points,
    IBusinessCalendar calendar,
    ICurrentUser currentUser,
    IDocumentHistory history,
    TimeProvider clock) : ICostRegister
{
    /// <inheritdoc />
    public async Task<(Guid Id, string Number)> RegisterAsync(SaveCostDocumentRequest request, CancellationToken cancellationToken = default)
    {
        // CreateAsync does the work inside its own unit of work. The number is then read from the
        // context's tracked entities rather than queried, so the new document must still be
        // tracked in this context; Single throws if it is not.
        var id = await CreateAsync(request, cancellationToken);
        return (id, db.CostDocuments.Local.Single(d => d.Id == id).Number);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CostDocumentSummary>> GetSummariesAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped. An empty input yields an empty list without any query.
        var list = ids.Distinct().ToList();
        // Documents already tracked by the context are taken from memory. This covers one
        // registered in the same unit of work that may not yet be saved.
        var pending = db.CostDocuments.Local.Where(d => list.Contains(d.Id)).ToList();
        // Only the ids not found in memory are queried. When every id is tracked, the database is
        // not read at all.
        var rest = list.Except(pending.Select(d => d.Id)).ToList();
        var saved = rest.Count == 0 ? [] : await Summaries(db.CostDocuments.AsNoTracking().Where(d => rest.Contains(d.Id))).ToListAsync(cancellationToken);
        // The tracked documents are mapped in memory to the same fields that Summaries projects in
        // the database.
        var result = pending.Select(d => new CostDocumentSummary(
            d.Id,
            d.Number,
            d.SupplierId,
            d.SupplierName,
            d.SupplierNumber,
            d.IssueDate,
            d.NetTotal,
            d.VatTotal,
            d.GrossTotal,
            d.KsefNumber,
            d.Source,
            d.SourceNumber)).ToList();
        // Tracked entries come first and queried ones after, so the result does not follow the
        // order of the given ids. Ids that match no document are simply absent.
        result.AddRange(saved);
        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CostDocumentSummary>> FindFreeAsync(Guid supplierId, CancellationToken cancellationToken = default) =>
        await Summaries(db.CostDocuments.AsNoTracking()
            .Where(d => d.SupplierId == supplierId && d.Source == null)
            .OrderByDescending(d => d.IssueDate)
            .Take(50))
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task SetSourceAsync(Guid id, string source, Guid? sourceId, string? sourceNumber, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Looks in the tracked entities first, so a cost created earlier in the same unit of
            // work can be linked before it is saved. Otherwise it loads the document tracked, so
            // that SetSource is persisted.
            var document = db.CostDocuments.Local.FirstOrDefault(d => d.Id == id)
                ?? await db.CostDocuments.SingleOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("CostDocument", id);
            document.SetSource(source, sourceId, sourceNumber);
        }, cancellationToken);

    /// <summary>Maps the state to the public list entry: shaped as a <see cref="CostDocumentSummary"/> in the
    /// database, and so just the columns it needs, plus the source, which the list's guard reads.</summary>
    private static IQueryable<CostDocumentSummary> Summaries(IQueryable<CostDocument> documents) => documents.Select(d => new CostDocumentSummary(
        d.Id,
        d.Number,
        d.SupplierId,
        d.SupplierName,
        d.SupplierNumber,
        d.IssueDate,
        d.NetTotal,
        d.VatTotal,
        d.GrossTotal,
        d.KsefNumber,
        d.Source,
        d.SourceNumber));

    /// <inheritdoc />
    public async Task<CostDocumentDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // Read without tracking, since the card is only displayed; the lines are included because
        // Map copies them.
        var document = await db.CostDocuments.AsNoTracking().Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw new NotFoundException("CostDocument", id);
        // The settlement and its allocations are loaded only when the cost is linked to one;
        // otherwise paid is 0 and the card is editable.
        var settlement = document.SettlementId is { } settlementId
            ? await db.Settlements.AsNoTracking().Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == settlementId, cancellationToken)
            : null;
        // Only the file name, type and size are projected, never the stored content.
        // SingleOrDefault assumes at most one attachment per cost.
        var attachment = await db.CostAttachments.AsNoTracking()
            .Where(a => a.DocumentId == id)
            .Select(a => new CostAttachmentDto(a.FileName, a.ContentType, a.Size))
            .SingleOrDefaultAsync(cancellationToken);

        // Editable is false exactly when the settlement has allocations, which is the case in
        // which SettlementOfAsync makes UpdateAsync and DeleteAsync throw cost_paid.
        return Map(document) with
        {
            SettlementId = document.SettlementId,
            Paid = settlement?.SettledAmount ?? 0m,
            Editable = settlement is null || settlement.Allocations.Count == 0,
            Attachment = attachment,
        };
    }

    /// <inheritdoc />
    public Task<Guid> CreateAsync(SaveCostDocumentRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Unknown supplier, point of sale or category fails here, before anything is added to
            // the context.
            var (supplier, dates, allocation) = await ResolveAsync(request, ct);
            // default is a null id, so the duplicate check compares against every stored cost, and
            // the KSeF number is checked as well.
            await RequireUniqueAsync(default, supplier, request.SupplierNumber, request.KsefNumber, ct);
            // One timestamp serves the number sequence, the document and its settlement, so all
            // three carry the same moment.
            var now = clock.GetUtcNow();

            // The number comes from the sequence named finance.cost for this moment, only after
            // validation has passed.
            var document = CostDocument.Register(
                await numbers.NextAsync("finance.cost", now, ct),
                supplier, request.SupplierNumber, dates, request.PaymentMethod, request.Description,
                allocation, request.Lines, request.KsefNumber, currentUser.UserName, now);
            document.SetProof(request.Proof);
            document.SetSplitPayment(request.SplitPayment);
            db.CostDocuments.Add(document);

            // FromCost receives the signed gross total, whereas UpdateFromCost below is given its
            // absolute value.
            var settlement = Settlement.FromCost(
                document.Id, document.Number, supplier.Id, supplier.Name, supplier.TaxId,
                Describe(document), dates.IssueDate, dates.DueDate, document.PaymentMethod,
                document.GrossTotal, allocation.PointOfSaleId, now);
            settlement.SetSplitPayment(document.SplitPayment);
            db.Settlements.Add(settlement);
            // The link is set after both entities are added. Document and settlement are saved
            // together in the same unit of work.
            document.LinkSettlement(settlement.Id);

            return document.Id;
        }, cancellationToken);

    /// <inheritdoc />
    public Task UpdateAsync(Guid id, SaveCostDocumentRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded tracked with its lines, since Change rewrites them.
            var document = await db.CostDocuments.Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("CostDocument", id);
            // Throws cost_paid when the settlement has any allocation. A paid cost is therefore
            // refused before any field changes.
            var settlement = await SettlementOfAsync(document, ct);
            var (supplier, dates, allocation) = await ResolveAsync(request, ct);
            // The cost's own id is excluded so it does not count as its own duplicate. Null for
            // the KSeF number skips that check on change.
            await RequireUniqueAsync(id, supplier, request.SupplierNumber, null, ct);

            document.Change(supplier, request.SupplierNumber, dates, request.PaymentMethod, request.Description, allocation, request.Lines);
            document.SetProof(request.Proof);
            document.SetSplitPayment(request.SplitPayment);

            // Zero or positive gross gives Payable and negative gives Receivable. For example, a
            // correction with gross total −100 needs a Receivable settlement.
            var kind = document.GrossTotal < 0 ? SettlementKind.Receivable : SettlementKind.Payable;
            // Same kind: the existing settlement is updated in place and keeps its id.
            if (settlement is not null && settlement.Kind == kind)
            {
                settlement.UpdateFromCost(
                    supplier.Id, supplier.Name, supplier.TaxId, Describe(document),
                    dates.IssueDate, dates.DueDate, document.PaymentMethod, Math.Abs(document.GrossTotal), allocation.PointOfSaleId);
                settlement.SetSplitPayment(document.SplitPayment);
            }
            else
            {
                // The sign of the total decides the kind: when it flips, the old settlement is replaced by a new one.
                if (settlement is not null)
                    db.Settlements.Remove(settlement);
                // The replaced settlement had no allocations, as SettlementOfAsync guarantees, so
                // nothing paid is lost. The new one gets a fresh timestamp and is linked in place
                // of the old one.
                var fresh = Settlement.FromCost(
                    document.Id, document.Number, supplier.Id, supplier.Name, supplier.TaxId,
                    Describe(document), dates.IssueDate, dates.DueDate, document.PaymentMethod,
                    document.GrossTotal, allocation.PointOfSaleId, clock.GetUtcNow());
                fresh.SetSplitPayment(document.SplitPayment);
                db.Settlements.Add(fresh);
                document.LinkSettlement(fresh.Id);
            }
        }, cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // No lines are included, because only the source and the settlement link are read
            // here.
            var document = await db.CostDocuments.SingleOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("CostDocument", id);

            // Not removable here: a cost that came from another document is cancelled only through its source.
            if (document.Source is not null)
                throw new DomainException("cost_from_source", document.SourceNumber ?? document.Source);

            // A paid cost throws cost_paid here. Otherwise the unpaid settlement is removed
            // together with the document.
            var settlement = await SettlementOfAsync(document, ct);
            if (settlement is not null)
                db.Settlements.Remove(settlement);
            db.CostDocuments.Remove(document);
        }, cancellationToken);

    /// <summary>The plan for the costs change: what will come of each — new date, category, payment method,
    /// point of sale — or why it is skipped.</summary>
    public async Task<ChangeCostsPreviewDto> PreviewChangeAsync(ChangeCostsRequest request, CancellationToken cancellationToken)
    {
        // Untracked read, so nothing loaded for the preview can be saved. The count is of the
        // lines that would really change.
        var plan = await PlanChangeAsync(request, tracking: false, cancellationToken);
        return new ChangeCostsPreviewDto(plan.Select(p => p.Line).ToList(), plan.Count(p => !p.Line.Skipped));
    }

    /// <summary>Changes what the plan marked, in one transaction, together with the settlement that follows each
    /// cost; a plan with nothing to change is an error.</summary>
    public Task<ChangeCostsResultDto> ChangeManyAsync(ChangeCostsRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The plan is computed again, tracked, rather than taken from the preview. If data
            // changed in between, the skipped set can differ from what was shown.
            var plan = await PlanChangeAsync(request, tracking: true, ct);
            var changed = plan.Where(p => !p.Line.Skipped).ToList();
            // When every line is skipped, the whole unit of work fails and nothing is recorded.
            if (changed.Count == 0)
                throw new DomainException("costs_change_nothing");

            foreach (var (document, settlement, line, allocation) in changed)
            {
                // The snapshot is taken before the changes, so the history entry holds both sides.
                var before = HistoryState(document);
                // Skipped lines never reach here. For fields the request does not change, the plan
                // carries the document's current values, so reapplying them leaves those fields as
                // they were.
                document.ChangeRegisterDates(line.ReceivedDate, line.VatPeriod);
                document.Allocate(allocation);
                document.SetPaymentMethod(line.PaymentMethod);
                // The settlement follows the cost's new payment method and point of sale. A cost
                // without a settlement is changed alone.
                settlement?.FollowCost(document.PaymentMethod, document.PointOfSaleId);
                history.Record("finance.cost", document.Id, document.Number, "Changed",
                    before, HistoryState(document));
            }

            // Reports how many were changed and returns the skipped lines, each with its reason
            // key.
            return new ChangeCostsResultDto(
                changed.Count,
                plan.Where(p => p.Line.Skipped).Select(p => p.Line).ToList());
        }, cancellationToken);

    /// <summary>The settlements of the given costs, and whether all of them come from one supplier.</summary>
    public async Task<CostSettlementsDto> SettlementsOfAsync(IReadOnlyList<Guid> documentIds, CancellationToken cancellationToken)
    {
        // Costs without a settlement, and ids that match no cost, are left out of both the list
        // and the supplier test.
        var rows = await db.CostDocuments.AsNoTracking()
            .Where(d => documentIds.Contains(d.Id) && d.SettlementId != null)
            .Select(d => new { SettlementId = d.SettlementId!.Value, d.SupplierId, d.SupplierTaxId, d.SupplierName })
            .ToListAsync(cancellationToken);
        // Each row is keyed by supplier id, else tax id, else name. For example, two free-text
        // suppliers with the same tax id count as one. No rows gives 0 and therefore false.
        var suppliers = rows.Select(r => r.SupplierId?.ToString() ?? r.SupplierTaxId ?? r.SupplierName).Distinct().Count();
        var settlements = new List<Guid>();
        settlements.AddRange(rows.Select(r => r.SettlementId));
        return new CostSettlementsDto(settlements, suppliers == 1);
    }

    /// <summary>The plan of the change, the same for the preview and for the change itself: what each cost would
    /// become, or why it is skipped.</summary>
    /// <remarks><paramref name="tracking"/> is set only for the change itself, where the costs and their
    /// settlements read here are then changed.</remarks>
    private async Task<List<PlannedChange>> PlanChangeAsync(ChangeCostsRequest request, bool tracking, CancellationToken cancellationToken)
    {
        // At most the first 500 distinct ids are planned; any further ids are silently ignored.
        var ids = request.DocumentIds.Distinct().Take(500).ToList();
        // Sorted by issue date, then number; the preview and the result list skipped lines in this
        // order.
        var documents = await (tracking
                ? db.CostDocuments
                : db.CostDocuments.AsNoTracking())
            .Where(d => ids.Contains(d.Id))
            .OrderBy(d => d.IssueDate).ThenBy(d => d.Number)
            .ToListAsync(cancellationToken);
        // All the settlements are fetched in one query, keyed by id, with their allocations, which
        // the paid check reads.
        var settlementIds = documents.Where(d => d.SettlementId.HasValue).Select(d => d.SettlementId!.Value).ToList();
        var settlements = await (tracking ? db.Settlements : db.Settlements.AsNoTracking())
            .Include(s => s.Allocations)
            .Where(s => settlementIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        string? categoryName = null;
        // The name is looked up only when the category is changed to a given id. Changing with no
        // id clears both the id and the name.
        if (request.ChangeCategory && request.CategoryId is { } categoryId)
            categoryName = await db.CostCategories.AsNoTracking().Where(c => c.Id == categoryId).Select(c => c.Name).SingleOrDefaultAsync(cancellationToken)
                ?? throw new DomainException("cost_category_unknown");
        string? pointName = null;
        // Same rule for the point of sale. Its display name is built as code – name, exactly as
        // ResolveAsync builds it.
        if (request.ChangePointOfSale && request.PointOfSaleId is { } pointId)
        {
            var point = (await points.GetAllAsync(cancellationToken)).SingleOrDefault(p => p.Id == pointId)
                ?? throw new DomainException("point_of_sale_unknown");
            pointName = $"{point.Code} – {point.Name}";
        }
        // One today for the whole plan, so every line is judged against the same day.
        var today = calendar.Today;
        // A blank method becomes null and any other is trimmed. When the method is changed, blank
        // therefore clears it.
        var paymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod) ? null : request.PaymentMethod.Trim();

        var plan = new List<PlannedChange>(documents.Count);
        foreach (var document in documents)
        {
            // A settlement id with no matching settlement is treated as having no settlement.
            var settlement = document.SettlementId is { } sid ? settlements.GetValueOrDefault(sid) : null;
            // The new date is used only when its flag is set and a value is given; otherwise the
            // cost keeps its own date.
            var receivedDate = request.ChangeReceivedDate && request.ReceivedDate is { } received ? received : document.ReceivedDate;
            // The VAT period is always held as the first day of its month; for example day 17 of a
            // month becomes day 1 of that month.
            var vatPeriod = request.ChangeVatPeriod && request.VatPeriod is { } vat
                ? new DateOnly(vat.Year, vat.Month, 1) : document.VatPeriod;
            var allocation = new CostAllocation(
                request.ChangePointOfSale ? request.PointOfSaleId : document.PointOfSaleId,
                request.ChangePointOfSale ? pointName : document.PointOfSaleName,
                request.ChangeCategory ? request.CategoryId : document.CategoryId,
                request.ChangeCategory ? categoryName : document.CategoryName);
            var method = request.ChangePaymentMethod ? paymentMethod : document.PaymentMethod;

            // The checks run in order and the first that matches gives the single reason; null
            // means the line will be changed.
            string? skipped = null;
            // A future received date is refused only when the received date is being changed. An
            // existing future date does not block the other changes.
            if (request.ChangeReceivedDate && receivedDate > today)
                skipped = "Finance.CostsChange.ReceivedFuture";
            else if (receivedDate < document.IssueDate)
                skipped = "Finance.Cost.Validation.Received";
            else if (vatPeriod < new DateOnly(receivedDate.Year, receivedDate.Month, 1))
                skipped = "Finance.CostsChange.VatBeforeReceived";
            else if (method != document.PaymentMethod && settlement?.Allocations is { Count: > 0 })
                skipped = "Finance.CostsChange.Paid";
            else if (receivedDate == document.ReceivedDate && vatPeriod == document.VatPeriod
                && method == document.PaymentMethod
                && allocation.PointOfSaleId == document.PointOfSaleId
                && allocation.CategoryId == document.CategoryId)
                skipped = "Finance.CostsChange.Unchanged";

            // The line carries the resulting values even when skipped, so the preview shows what
            // was asked.
            plan.Add(new PlannedChange(document, settlement, new ChangeCostsLineDto(
                document.Id, document.Number, document.SupplierName, document.SupplierNumber, document.IssueDate,
                receivedDate, vatPeriod, allocation.CategoryName, method, allocation.PointOfSaleName, skipped), allocation));
        }

        return plan;
    }

    /// <summary>The fields of the cost that the change sees: dates, category, point of sale and payment method.
    /// Nothing of the rest.</summary>
    private static object HistoryState(CostDocument document) => new
    {
        document.ReceivedDate,
        document.VatPeriod,
        document.CategoryName,
        document.PaymentMethod,
        document.PointOfSaleName,
    };

    /// <summary>One planned change: the cost, its settlement, the preview line and the new allocation.</summary>
    private sealed record PlannedChange(
        CostDocument Document,
        Settlement? Settlement,
        ChangeCostsLineDto Line,
        CostAllocation Allocation);

    /// <summary>Stores or replaces the cost's attachment, given as a base64 data URL.</summary>
    public Task SetAttachmentAsync(Guid id, UploadCostAttachmentRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Only existence is checked, so the document is not loaded.
            if (!await db.CostDocuments.AnyAsync(d => d.Id == id, ct))
                throw new NotFoundException("CostDocument", id);

            // A malformed data URL fails here, before any attachment is read or written.
            var (contentType, content) = DataUrl(request.DataUrl);
            // One attachment per cost: an existing one is replaced in place, otherwise a new one
            // is added.
            var existing = await db.CostAttachments.SingleOrDefaultAsync(a => a.DocumentId == id, ct);
            if (existing is null)
                db.CostAttachments.Add(new CostAttachment(id, request.FileName, contentType, content, clock.GetUtcNow()));
            else
                existing.Replace(request.FileName, contentType, content, clock.GetUtcNow());
        }, cancellationToken);

    /// <summary>The stored attachment of the cost.</summary>
    public async Task<CostAttachment> AttachmentAsync(Guid id, CancellationToken cancellationToken) =>
        await db.CostAttachments.AsNoTracking().SingleOrDefaultAsync(a => a.DocumentId == id, cancellationToken)
            ?? throw new NotFoundException("CostAttachment", id);

    /// <summary>Idempotentne — powtórne usunięcie załącznika, kiedy go nie ma, nie jest błędem.</summary>
    public Task DeleteAttachmentAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The document itself is not checked; an unknown id simply finds no attachment.
            var attachment = await db.CostAttachments.SingleOrDefaultAsync(a => a.DocumentId == id, ct);
            if (attachment is not null)
                db.CostAttachments.Remove(attachment);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<CostCategoryDto>> GetCategoriesAsync(CancellationToken cancellationToken = default) => CategoriesAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<CostCategoryDto>> CategoriesAsync(CancellationToken cancellationToken) =>
        await db.CostCategories.AsNoTracking().OrderBy(c => c.Code)
            .Select(c => new CostCategoryDto(c.Id, c.Code, c.Name, c.DefaultDeduction, c.IsActive))
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Guid> SaveCategoryAsync(Guid? id, SaveCostCategoryRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The code is trimmed and upper-cased before the uniqueness test, so " ab1 " and "AB1"
            // clash.
            var code = request.Code.Trim().ToUpperInvariant();
            // Excludes the category itself when editing; for a new one the null id matches no row,
            // so every category is compared.
            if (await db.CostCategories.AnyAsync(c => c.Code == code && c.Id != id, ct))
                throw new DomainException("cost_category_code_taken", code);

            if (id is { } existing)
            {
                var category = await db.CostCategories.SingleOrDefaultAsync(c => c.Id == existing, ct)
                    ?? throw new NotFoundException("CostCategory", existing);
                // Editing can also switch the active flag. A new category is built from code, name
                // and default deduction only, without request.IsActive.
                category.Change(code, request.Name, request.DefaultDeduction, request.IsActive);
                return category.Id;
            }
            var created = new CostCategory(code, request.Name, request.DefaultDeduction);
            db.CostCategories.Add(created);
            return created.Id;
        }, cancellationToken);

    /// <summary>The month card for the month of the given day (or of today), by issue date: the totals, the
    /// previous month's net, and the division by point of sale and by category.</summary>
    public async Task<CostSummaryDto> SummaryAsync(DateOnly? day, CancellationToken cancellationToken)
    {
        // The calendar's today is used when no day is given; only the year and month of the date
        // matter.
        var date = day ?? calendar.Today;
        // The month is the half-open range from its first day to the first day of the next. For
        // example, day 15 of month M covers day 1 of M up to day 1 of M+1.
        var month = new DateOnly(date.Year, date.Month, 1);
        var next = month.AddMonths(1);
        var previous = month.AddMonths(-1);

        // The rows are loaded once, and the totals and both divisions are computed from them in
        // memory.
        var rows = await db.CostDocuments.AsNoTracking()
            .Where(d => d.IssueDate >= month && d.IssueDate < next)
            .Select(d => new { d.PointOfSaleName, d.CategoryName, d.NetTotal, d.DeductibleVat, d.CostAmount })
            .ToListAsync(cancellationToken);
        // The previous month is summed in the database, net only; a month with no costs gives 0.
        var previousNet = await db.CostDocuments.AsNoTracking()
            .Where(d => d.IssueDate >= previous && d.IssueDate < month)
            .SumAsync(d => d.NetTotal, cancellationToken);

        // Point of sale and category use the stored names, and a missing name is grouped under an
        // empty one by Shares.
        return new CostSummaryDto(
            month,
            rows.Sum(r => r.NetTotal),
            rows.Sum(r => r.DeductibleVat),
            rows.Sum(r => r.CostAmount),
            previousNet,
            [.. Shares(rows.Select(r => (r.PointOfSaleName, r.NetTotal, r.CostAmount)))],
            [.. Shares(rows.Select(r => (r.CategoryName, r.NetTotal, r.CostAmount)))]);
    }

    /// <summary>Resolves the supplier, the dates and the allocation of the request; an unknown supplier, point of
    /// sale or category is an error.</summary>
    private async Task<(CostSupplier Supplier, CostDates Dates, CostAllocation Allocation)> ResolveAsync(SaveCostDocumentRequest request, CancellationToken cancellationToken)
    {
        // The supplier is either a known customer or a free-text one from the request.
        CostSupplier supplier;
        if (request.SupplierId is { } supplierId)
        {
            // A known supplier takes its name and tax id from the customer lookup;
            // request.SupplierName and request.SupplierTaxId are not used then.
            var found = (await customers.GetAsync([supplierId], cancellationToken)).GetValueOrDefault(supplierId)
                ?? throw new DomainException("customer_unknown");
            supplier = new CostSupplier(found.Id, found.Name, found.TaxId);
        }
        else
            supplier = new CostSupplier(null, request.SupplierName ?? "", request.SupplierTaxId);

        // Defaults cascade: received falls back to issue, the VAT period to received, and the due
        // date to issue. With only an issue date given, all four are that day.
        var received = request.ReceivedDate ?? request.IssueDate;
        var dates = new CostDates(request.IssueDate, received, request.VatPeriod ?? received, request.DueDate ?? request.IssueDate);

        string? pointName = null;
        // Points of sale come from the directory as a whole list, and the one with the given id is
        // taken from it.
        if (request.PointOfSaleId is { } pointId)
        {
            var point = (await points.GetAllAsync(cancellationToken)).SingleOrDefault(p => p.Id == pointId)
                ?? throw new DomainException("point_of_sale_unknown");
            pointName = $"{point.Code} – {point.Name}";
        }

        string? categoryName = null;
        // Only the name is read. A category id that matches nothing is an error, not a blank
        // category.
        if (request.CategoryId is { } categoryId)
            categoryName = await db.CostCategories.AsNoTracking().Where(c => c.Id == categoryId).Select(c => c.Name).SingleOrDefaultAsync(cancellationToken)
                ?? throw new DomainException("cost_category_unknown");

        return (supplier, dates, new CostAllocation(request.PointOfSaleId, pointName, request.CategoryId, categoryName));
    }

    /// <summary>That the same document is not registered twice: by the supplier and the supplier's number, and,
    /// when given, by the KSeF number.</summary>
    private async Task RequireUniqueAsync(Guid? id, CostSupplier supplier, string supplierNumber, string? ksefNumber, CancellationToken cancellationToken)
    {
        // The supplier's number and tax id are trimmed before being compared with the stored
        // values.
        var number = supplierNumber.Trim();
        var taxId = supplier.TaxId?.Trim();
        // Same supplier number plus one supplier match: by id when the supplier is known, by tax
        // id when one is given, or by name only when there is neither. The first match's own
        // number is reported.
        var duplicate = await db.CostDocuments.AsNoTracking()
            .Where(d => d.Id != id
                && d.SupplierNumber == number
                && (supplier.Id != null && d.SupplierId == supplier.Id
                    || taxId != null && d.SupplierTaxId == taxId
                    || supplier.Id == null && taxId == null && d.SupplierName == supplier.Name))
            .Select(d => d.Number)
            .FirstOrDefaultAsync(cancellationToken);
        if (duplicate is not null)
            throw new DomainException("cost_duplicate", duplicate);

        // KSeF is checked only when a non-empty number is passed, against every stored cost.
        if (ksefNumber is { Length: > 0 } ksef
            && await db.CostDocuments.AsNoTracking().AnyAsync(d => d.KsefNumber == ksef.Trim(), cancellationToken))
            throw new DomainException("cost_ksef_duplicate", ksef);
    }

    /// <summary>
    /// Loads the cost's settlement tracked, with allocations, or null when the cost has none.
    /// Throws cost_paid when any allocation exists, so callers stop before changing or removing
    /// anything.
    /// </summary>
    private async Task<Settlement?> SettlementOfAsync(CostDocument document, CancellationToken cancellationToken)
    {
        var settlement = document.SettlementId is { } settlementId
            ? await db.Settlements.Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == settlementId, cancellationToken)
            : null;
        return settlement is { Allocations.Count: > 0 }
            ? throw new DomainException("cost_paid")
            : settlement;
    }

    /// <summary>The supplier's number, with the description when there is one.</summary>
    private static string Describe(CostDocument document) =>
        document.Description is { } text ? $"{document.SupplierNumber} – {text}" : document.SupplierNumber;

    /// <summary>Only a base64 data URL, no external links: its MIME type and the decoded content.</summary>
    private static (string ContentType, byte[] Content) DataUrl(string dataUrl)
    {
        // Only the first comma matters; everything after it is the base64 payload.
        var comma = dataUrl.IndexOf(',', StringComparison.Ordinal);
        // Requires the data: prefix and ;base64 directly before the comma; anything else,
        // including a plain link, is refused.
        if (!dataUrl.StartsWith("data:", StringComparison.Ordinal) || comma < 0 || !dataUrl[..comma].EndsWith(";base64", StringComparison.Ordinal))
            throw new DomainException("cost_attachment_invalid", 5);
        try
        {
            // The MIME type lies between data: and ;base64. For data:image/png;base64,… the comma
            // is at index 21, so the type is the text from index 5 to index 14, image/png.
            return (dataUrl[5..(comma - ";base64".Length)], Convert.FromBase64String(dataUrl[(comma + 1)..]));
        }
        catch (FormatException)
        {
            // Bad base64 gives the same error as a malformed URL, so callers see one failure
            // either way.
            throw new DomainException("cost_attachment_invalid", 5);
        }
    }

    /// <summary>The division from ready couples.</summary>
    internal static List<CostShareDto> Shares(IEnumerable<(string Name, decimal Net, decimal Cost)> source) =>
        source.GroupBy(r => r.Name ?? "")
            .Select(g => new CostShareDto(g.Key, g.Sum(r => r.Net), g.Sum(r => r.Cost)))
            .OrderByDescending(s => s.CostAmount)
            .ToList();

    /// <summary>Maps the cost to its public shape.</summary>
    public static CostDocumentDto Map(CostDocument d) => new(
        d.Id, d.Number, d.SupplierId, d.SupplierName, d.SupplierTaxId, d.SupplierNumber,
        d.IssueDate, d.ReceivedDate, d.VatPeriod, d.DueDate, d.PaymentMethod,
        d.Description, d.PointOfSaleId, d.PointOfSaleName, d.CategoryId, d.CategoryName,
        [.. d.Lines.Select(l => new CostLineDto(l.VatCode, l.Net, l.Vat, l.Gross, l.Deduction, l.DeductibleVat))],
        d.NetTotal, d.VatTotal, d.GrossTotal, d.DeductibleVat, d.CostAmount)
    {
        // These fields are set after construction, as init members, so the positional shape stays
        // as it is.
        KsefNumber = d.KsefNumber,
        SplitPayment = d.SplitPayment,
        Proof = d.Proof,
        Source = d.Source,
        SourceId = d.SourceId,
        SourceNumber = d.SourceNumber,
    };

}
