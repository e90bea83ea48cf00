/*
 * Keeps the ledger of receivables and payables and their allocations. Read methods load
 * settlements without tracking and map them through ToDto. Before mapping they batch-load three
 * lookups: cash operations whose report is closed, active compensation documents by allocation
 * group, and supplier numbers of source cost documents. Write methods run inside
 * unitOfWork.ExecuteAsync and change settlements loaded with tracking through LoadAsync.
 * Offsetting a receivable against a payable allocates both sides under one shared group id and
 * records a compensation line, and withdrawing, deleting or undoing finds those allocations again
 * by that group. Summary, aging and debtor figures are computed from Amount minus SettledAmount.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Settlements (receivables and payables) with their allocations, compensations, summaries and aging.</summary>
public sealed class SettlementService(
    FinanceDbContext db,
    IUnitOfWork unitOfWork,
    INumberSequence numbers,
    ICustomerLookup customers,
    IReferenceData dictionaries,
    IBusinessCalendar calendar,
    TimeProvider clock,
    ICurrentUser currentUser,
    IDocumentHistory history,
    ISystemLog? log = null)
{
    /// <summary>Settlement with its allocation list; 404 when absent.</summary>
    public async Task<SettlementDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // Allocations are included because ToDto lists them and the lookups below read their
        // operation ids and groups; SingleOrDefault returns null for an unknown id, which becomes
        // a NotFoundException.
        var entity = await db.Settlements.AsNoTracking().Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(Settlement), id);
        // Today is read once, so DaysOverdue in the DTO and any other date comparison use the same
        // day.
        var today = calendar.Today;
        // The batch helpers take a collection, so a one-element collection lets a single
        // settlement reuse the same lookups as the customer statement.
        var locked = await LockedOperationsAsync([entity], cancellationToken);
        var compensations = await CompensationsOfAsync([entity], cancellationToken);
        var supplierDocuments = await SupplierDocumentsAsync([entity], cancellationToken);
        return ToDto(entity, today, locked, compensations, supplierDocuments);
    }

    /// <summary>Supplier numbers of the cost documents the settlements came from, by document id.</summary>
    private async Task<IReadOnlyDictionary<Guid, string>> SupplierDocumentsAsync(IEnumerable<Settlement> list, CancellationToken cancellationToken)
    {
        // Only settlements with a source document id contribute keys; the rest get no supplier
        // number in ToDto.
        var ids = list.Where(s => s.SourceDocumentId is not null).Select(s => s.SourceDocumentId!.Value).ToList();
        // An empty id list returns an empty dictionary without a query. Only ids found among cost
        // documents produce an entry, so sales-document sources simply miss in the lookup.
        return ids.Count == 0 ? new Dictionary<Guid, string>() : await db.CostDocuments.AsNoTracking().Where(d => ids.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.SupplierNumber, cancellationToken);
    }

    /// <summary>Settlement produced by a source document (issued invoice or cost document), null when it staged none.</summary>
    public async Task<SettlementDto?> FindBySourceAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // Both sources are allowed because a document id may come from an invoice or a cost
        // document. Ordering by the Settled flag sorts false before true, then by creation time.
        // If a document staged a settled and an open settlement, the open one is returned even
        // when it was created later.
        var entity = await db.Settlements.AsNoTracking().Include(s => s.Allocations)
            .Where(s => s.SourceDocumentId == documentId && (s.Source == SettlementSource.SalesDocument || s.Source == SettlementSource.CostDocument))
            .OrderBy(s => s.Status == SettlementStatus.Settled).ThenBy(s => s.CreatedAt).FirstOrDefaultAsync(cancellationToken);
        // Null means the document staged no settlement; the lookups below are skipped.
        if (entity is null) return null;
        var today = calendar.Today;
        var locked = await LockedOperationsAsync([entity], cancellationToken);
        var compensations = await CompensationsOfAsync([entity], cancellationToken);
        var supplierDocuments = await SupplierDocumentsAsync([entity], cancellationToken);
        return ToDto(entity, today, locked, compensations, supplierDocuments);
    }

    /// <summary>Open and settled settlements of one customer, open first (statement of account).</summary>
    public async Task<IReadOnlyList<SettlementDto>> GetForCustomerAsync(Guid customerId, CancellationToken cancellationToken)
    {
        // One date for all rows, so every DaysOverdue value in the statement is measured against
        // the same day.
        var today = calendar.Today;
        // Unsettled entries come first, each group by due date, and at most 500 rows are returned.
        var list = await db.Settlements.AsNoTracking().Include(s => s.Allocations)
            .Where(s => s.CustomerId == customerId)
            .OrderBy(s => s.Status == SettlementStatus.Settled).ThenBy(s => s.DueDate).Take(500).ToListAsync(cancellationToken);

        // The lookups run once for the whole list, not once per settlement.
        var locked = await LockedOperationsAsync(list, cancellationToken);

        var compensations = await CompensationsOfAsync(list, cancellationToken);
        var suppliers = await SupplierDocumentsAsync(list, cancellationToken);
        // All DTOs share the same three lookup results.
        return list.Select(s => ToDto(s, today, locked, compensations, suppliers)).ToList();
    }

    /// <summary>
    /// Ručně založená položka knihy pohledávek (ruční pohledávka nebo závazek) — bez vazby na zdrojový doklad.
    /// </summary>
    public Task<Guid> CreateAsync(SaveSettlementRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Throws when no customer id is given or the customer is unknown; the name and tax id
            // are stored as a snapshot on the settlement.
            var (customerId, name, taxId) = await CustomerAsync(request.CustomerId, ct);
            // The reference-data call runs only for a non-blank code, trimmed; a blank code is
            // stored as null by Clean.
            await PaymentMethodAsync(request.PaymentMethod, ct);
            // The number comes from the finance.settlement sequence, stamped with the current UTC
            // time, inside the same unit of work as the insert.
            var number = await numbers.NextAsync("finance.settlement", clock.GetUtcNow(), ct);
            // The manual factory takes the kind from the request, so one method creates both
            // receivables and payables.
            var entity = Settlement.Manual(request.Kind, number, customerId, name, taxId, request.Description, request.IssueDate, request.DueDate,
                Clean(request.PaymentMethod), request.Amount, clock.GetUtcNow());
            // Add only registers the entity with the context; the id returned is the one the
            // entity already carries after Manual.
            db.Settlements.Add(entity);
            return entity.Id;
        }, cancellationToken);

    /// <summary>
    /// Úprava ručně založené položky knihy pohledávek včetně odběratele (název, IČ).
    /// </summary>
    public Task UpdateAsync(Guid id, SaveSettlementRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Tracked load, so the changes Update makes to the entity are picked up by the
            // context.
            var entity = await LoadAsync(id, ct);
            var (customerId, name, taxId) = await CustomerAsync(request.CustomerId, ct);
            await PaymentMethodAsync(request.PaymentMethod, ct);
            // Takes the same checked customer and cleaned payment method as creation; any edit
            // rule is enforced inside Update.
            entity.Update(customerId, name, taxId, request.Description, request.IssueDate, request.DueDate, Clean(request.PaymentMethod), request.Amount);
        }, cancellationToken);

    /// <summary>
    /// Smazání položky knihy pohledávek; povoleno jen, pokud ji <see cref="Settlement.RequireEditable"/> připustí.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded with tracking, because Remove needs a tracked entity.
            var entity = await LoadAsync(id, ct);
            // Runs before Remove, so a refusal throws before anything is staged.
            entity.RequireEditable();
            db.Settlements.Remove(entity);
        }, cancellationToken);

    /// <summary>
    /// Two-sided offset of one receivable against one payable of the same customer; optional amount (default the smaller
    /// remainder) and date (default today). Creates an issued <see cref="Compensation"/> with the mirrored allocation pair.
    /// </summary>
    public Task<CompensationResultDto> CompensateAsync(CompensationRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Both sides are loaded tracked with their allocations, because Allocate changes them.
            var receivable = await LoadAsync(request.ReceivableId, ct);
            var payable = await LoadAsync(request.PayableId, ct);
            // A pair given in the wrong order is refused, not swapped.
            if (receivable.Kind != SettlementKind.Receivable || payable.Kind != SettlementKind.Payable)
                throw new DomainException("compensation_kinds");
            // The null check comes first, so two settlements that both lack a customer are refused
            // rather than treated as the same customer.
            if (receivable.CustomerId is null || receivable.CustomerId != payable.CustomerId)
                throw new DomainException("compensation_other_customer");
            // With no amount given, the smaller remainder is used. Example: receivable 1 200 open,
            // payable 800 open gives 800; the payable is fully offset and the receivable keeps
            // 400.
            var amount = request.Amount ?? Math.Min(receivable.Remaining, payable.Remaining);
            var date = request.Date ?? calendar.Today;
            // The receivable's customer is used, which the check above makes equal to the
            // payable's.
            var document = await NewCompensationAsync(receivable.CustomerId.Value, date, ct);
            Offset(document, receivable, payable, amount, date);
            // A single offset always reports one pair.
            return new CompensationResultDto(1, document.Total, document.Id, document.Number);
        }, cancellationToken);

    /// <summary>
    /// FIFO netting of the open receivables against the open payables of one customer, booked at the given date (default today).
    /// </summary>
    public Task<CompensationResultDto> CompensateManyAsync(CompensateManyRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Duplicates are removed, so a repeated id cannot make the count comparison below
            // fail.
            var ids = request.SettlementIds.Distinct().ToList();
            var loaded = await db.Settlements.Include(s => s.Allocations).Where(s => ids.Contains(s.Id)).ToListAsync(ct);
            // Fewer loaded rows than ids means some ids do not exist; the exception lists exactly
            // those ids.
            if (loaded.Count != ids.Count) throw new NotFoundException(nameof(Settlement), string.Join(",", ids.Except(loaded.Select(s => s.Id))));
            // Every selected settlement must belong to one and the same non-null customer.
            var customers = loaded.Select(s => s.CustomerId).Distinct().ToList();
            if (customers.Count != 1 || customers[0] is null) throw new DomainException("compensation_other_customer");
            // Open keeps entries with a positive remainder, sorted oldest due first. This sort
            // order is the FIFO order of the netting.
            var receivables = Open(loaded, SettlementKind.Receivable);
            var payables = Open(loaded, SettlementKind.Payable);
            // At least one open entry is needed on each side, otherwise there is nothing to net.
            if (receivables.Count == 0 || payables.Count == 0) throw new DomainException("compensation_kinds");
            var date = request.Date ?? calendar.Today;
            // One compensation document holds every pair created by the loop.
            var document = await NewCompensationAsync(customers[0]!.Value, date, ct);
            var i = 0;
            var j = 0;
            var pairs = 0;
            var total = 0m;
            // Two-index netting. Each pass offsets the smaller remainder, and an index moves on
            // only when its entry's Remaining reaches zero, so the loop relies on Allocate
            // lowering Remaining. Example: receivables 500 and 300 against a payable of 600 gives
            // pair 1 = 500 (first receivable closed, payable has 100 left) and pair 2 = 100
            // (payable closed). The loop then stops with 2 pairs and a total of 600, and the
            // second receivable keeps 200.
            while (i < receivables.Count && j < payables.Count)
            {
                var r = receivables[i];
                var p = payables[j];
                var amount = Math.Min(r.Remaining, p.Remaining);
                Offset(document, r, p, amount, date);
                pairs++;
                total += amount;
                // Both indexes can move in the same pass when the two remainders are equal.
                if (r.Remaining == 0) i++;
                if (p.Remaining == 0) j++;
            }
            // The total is summed here from the amounts offset, and returned together with the
            // document id and number.
            return new CompensationResultDto(pairs, total, document.Id, document.Number);
        }, cancellationToken);

    /// <summary>Hlavička nového kompenzačního dokladu s údaji a adresou odběratele.</summary>
    private async Task<Compensation> NewCompensationAsync(Guid customerId, DateOnly date, CancellationToken ct)
    {
        // The batch customer lookup is called with one id; a missing entry becomes NotFound.
        var customer = (await customers.GetAsync([customerId], ct)).GetValueOrDefault(customerId)
            ?? throw new NotFoundException("Customer", customerId);
        // Postal code and city are joined by a space, skipping blank parts.
        var city = string.Join(" ", new[] { customer.PostalCode, customer.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Street and that line are joined by a newline, skipping blanks. Example: a blank street
        // with postal code 12345 and city X gives the one-line address "12345 X".
        var address = string.Join("\n", new[] { customer.Street, city }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var now = clock.GetUtcNow();
        // The number comes from the finance.compensation sequence, and the customer data is copied
        // onto the document as it is now.
        var document = Compensation.Create(await numbers.NextAsync("finance.compensation", now, ct), new NoteParty(
            customer.Id, customer.Name, customer.TaxId, address), date, currentUser.UserName, now);
        // Added to the context here, so the lines Offset adds later are saved with it.
        db.Compensations.Add(document);
        return document;
    }

    /// <summary>
    /// Jeden zápočet pohledávky proti závazku; obě alokace nesou <paramref name="date"/> a sdílí jednu skupinu.
    /// </summary>
    private static void Offset(Compensation document, Settlement receivable, Settlement payable, decimal amount, DateOnly date)
    {
        // A new time-ordered id ties the two allocations and the compensation line together.
        // Withdraw, delete and undo later find all three through this group.
        var group = Guid.CreateVersion7();
        // Each allocation records its counterpart's id and number, so either side can show what it
        // was offset against.
        receivable.Allocate(amount, date, group, payable.Id, payable.Number);
        payable.Allocate(amount, date, group, receivable.Id, receivable.Number);
        // Called after both Allocate calls, so the settlements passed in already carry this offset
        // when the line is recorded.
        document.Add(group, receivable, payable, amount);
    }

    /// <summary>Kompenzační zápočet s oběma stranami párů a jeho řádky; 404 při neznámém id.</summary>
    public async Task<CompensationDto> GetCompensationAsync(Guid id, CancellationToken cancellationToken)
    {
        // Read-only, with lines included, because the items are built from them.
        var document = await db.Compensations.AsNoTracking().Include(c => c.Lines).SingleOrDefaultAsync(c => c.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(Compensation), id);
        // Ids of both sides are collected with duplicates removed, so one query loads every
        // settlement named in the lines.
        var ids = document.Lines.SelectMany(l => new[] { l.ReceivableId, l.PayableId }).Distinct().ToList();
        // Settlements that no longer exist are simply absent from the dictionary; Items falls back
        // for them.
        var settlements = await db.Settlements.AsNoTracking().Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, cancellationToken);
        return new CompensationDto(document.Id, document.Number, document.CustomerId, document.CustomerName, document.CustomerTaxId, document.CustomerAddress,
            document.Date, document.Total, document.Status, document.CreatedAt, document.CreatedBy, document.WithdrawnAt, document.WithdrawnBy, Items(document, settlements));
    }

    /// <summary>
    /// Položky zápočtu po dokladech — nejprve pohledávky, pak závazky, každá se započtenou částkou a zůstatkem po posledním řádku.
    /// </summary>
    internal static IReadOnlyList<CompensationItemDto> Items(Compensation document, IReadOnlyDictionary<Guid, Settlement> settlements)
    {
        // Builds one item per settlement from all lines in which it appears.
        CompensationItemDto Map(Guid id, SettlementKind kind, string number, IEnumerable<CompensationLine> lines, Func<CompensationLine, decimal> remaining)
        {
            // Lines are sorted by No, so sides[^1] is the latest line. It is never empty, because
            // each group has at least one line.
            var sides = lines.OrderBy(l => l.No).ToList();
            var settlement = settlements.GetValueOrDefault(id);
            // Without the settlement, the dates fall back to the compensation date and the amount
            // to 0.
            return new CompensationItemDto(id, kind, number, settlement?.Description,
                settlement?.IssueDate ?? document.Date, settlement?.DueDate ?? document.Date, settlement?.Amount ?? 0m,
                sides.Sum(l => l.Amount), remaining(sides[^1]));
        }
        return document.Lines.OrderBy(l => l.No)
            .GroupBy(l => (l.ReceivableId, l.ReceivableNumber)).Select(g => Map(g.Key.ReceivableId, SettlementKind.Receivable, g.Key.ReceivableNumber, g, l => l.ReceivableRemaining))
            .Concat(document.Lines.OrderBy(l => l.No).GroupBy(l => (l.PayableId, l.PayableNumber)).Select(g => Map(g.Key.PayableId, SettlementKind.Payable, g.Key.PayableNumber, g, l => l.PayableRemaining)))
            .ToList();
    }

    /// <summary>Stornuje zápočet a odebere alokace všech jeho párů.</summary>
    public Task WithdrawCompensationAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Tracked, with lines, because Withdraw changes the document and the groups come from
            // its lines.
            var document = await db.Compensations.Include(c => c.Lines).SingleOrDefaultAsync(c => c.Id == id, ct)
                ?? throw new NotFoundException(nameof(Compensation), id);
            // Withdraw runs before any allocation is touched, so a refusal inside it aborts the
            // unit of work with nothing removed.
            document.Withdraw(currentUser.UserName, clock.GetUtcNow());
            // The groups of every pair of the document.
            var groups = document.Lines.Select(l => l.Group).ToList();
            // The rows are read untracked only for their ids; the removal itself goes through the
            // owning settlement.
            var parts = await db.Allocations.AsNoTracking().Where(a => groups.Contains(a.Group)).ToListAsync(ct);
            // Each owning settlement is loaded with tracking and drops the allocation itself.
            foreach (var part in parts)
                (await LoadAsync(part.SettlementId, ct)).RemoveAllocation(part.Id);
        }, cancellationToken);

    /// <summary>Náhled smazání kompenzačního zápočtu s upozorněními na páry, které se vrátí do otevřených zůstatků.</summary>
    public async Task<PrileNix.Contracts.Documents.DeletePreviewDto> PreviewCompensationDeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // Read-only; the preview changes nothing.
        var document = await db.Compensations.AsNoTracking().Include(c => c.Lines).SingleOrDefaultAsync(c => c.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(Compensation), id);
        // The notices come from CompensationNotices, so a withdrawn compensation produces none.
        return PrileNix.Contracts.Documents.DeletePreviews.Of(document.Id, document.Number, CompensationNotices(document), _ => true);
    }

    /// <summary>
    /// Smaže zápočet po potvrzení čísla dokladu; u vystaveného nejprve odebere alokace jeho párů. Zapíše historii a auditní záznam.
    /// </summary>
    public Task<PrileNix.Contracts.Documents.DeleteResultDto> DeleteCompensationAsync(Guid id, PrileNix.Contracts.Documents.DeleteRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var document = await db.Compensations.Include(c => c.Lines).SingleOrDefaultAsync(c => c.Id == id, ct)
                ?? throw new NotFoundException(nameof(Compensation), id);
            // Refusal compares the confirmed number with the document number. The deconstruction
            // pattern matches only a non-null result, and a match throws with its problem and
            // tokens.
            if (PrileNix.Contracts.Documents.DeletePreviews.Refusal(CompensationNotices(document), _ => true, document.Number, request.Number, byNumber: true) is var (problem, tokens))
                throw new DomainException(problem, tokens);
            // The snapshot is taken before anything changes and passed to the history record as
            // the state before deletion.
            var before = new { document.Number, Status = document.Status.ToString(), document.Date,
                document.CustomerName, document.CustomerTaxId, document.Total, document.CreatedAt, document.CreatedBy, document.WithdrawnAt,
                document.WithdrawnBy, Pairs = document.Lines.Select(l => new { Pair = $"{l.No}. {l.ReceivableNumber} / {l.PayableNumber}", l.Amount }).ToList() };
            // Only an active compensation still holds allocations; for a withdrawn one they were
            // removed by the withdrawal.
            if (document.Status == CompensationStatus.Active)
            {
                // The group ids identify the allocations of every pair, as in the withdrawal.
                var groups = document.Lines.Select(l => l.Group).ToList();
                var parts = await db.Allocations.AsNoTracking().Where(a => groups.Contains(a.Group)).ToListAsync(ct);
                foreach (var part in parts)
                    (await LoadAsync(part.SettlementId, ct)).RemoveAllocation(part.Id);
            }
            // History is recorded before Remove, while the document's number and id are still at
            // hand.
            history.Record("finance.compensation", document.Id, document.Number, "Deleted", before);
            db.Compensations.Remove(document);
            // The log is optional and skipped when absent; a null user name is written as an empty
            // string.
            log?.Write(SystemLogEvent.Audit("finance", "Audit.finance.compensation_deleted", document.Number, currentUser.UserName ?? ""));
            // The deleted number is returned with an empty list.
            return new PrileNix.Contracts.Documents.DeleteResultDto(document.Number, []);
        }, cancellationToken);

    /// <summary>
    /// Upozornění ke smazání zápočtu: nic u stornovaného; u vystaveného jedno za každý pár, který se vrátí do otevřených zůstatků.
    /// </summary>
    private static List<PrileNix.Contracts.Documents.DeleteNotice> CompensationNotices(Compensation document) =>
        document.Status != CompensationStatus.Active ? [] : document.Lines
            .Select(l => new PrileNix.Contracts.Documents.DeleteNotice(PrileNix.Contracts.Documents.DeleteNoticeKind.AdvisoryBlocking, "compensation_pair", $"{l.ReceivableNumber} / {l.PayableNumber}")).ToList();

    /// <summary>
    /// Issued compensation documents (id, number) by allocation group, for the non-cash allocations of the settlements.
    /// </summary>
    async Task<IReadOnlyDictionary<Guid, (Guid Id, string Number)>> CompensationsOfAsync(IEnumerable<Settlement> list, CancellationToken cancellationToken)
    {
        // Only allocations without a cash operation are considered, because only non-cash
        // allocations can come from a compensation.
        var groups = list.SelectMany(s => s.Allocations).Where(a => a.OperationId is null).Select(a => a.Group).Distinct().ToList();
        // No candidate groups means an empty result without a query.
        if (groups.Count == 0) return new Dictionary<Guid, (Guid, string)>();
        // Lines are joined to their documents and only active documents are kept. Each Offset
        // creates a fresh group with one line, so each group is a single dictionary key.
        return await db.CompensationLines.AsNoTracking().Join(db.Compensations.AsNoTracking(), l => l.CompensationId, c => c.Id, (l, c) => new { l, c })
            .Where(x => groups.Contains(x.l.Group) && x.c.Status == CompensationStatus.Active)
            .Select(x => new { x.l.Group, x.c.Id, x.c.Number }).ToDictionaryAsync(x => x.Group, x => (x.Id, x.Number), cancellationToken);
    }

    /// <summary>
    /// FIFO order for the netting: due date first, then issue date, then number, so two entries
    /// falling due on the same day are taken in issue order.
    /// </summary>
    static List<Settlement> Open(IEnumerable<Settlement> settlements, SettlementKind kind) =>
        settlements.Where(s => s.Kind == kind && s.Remaining > 0).OrderBy(s => s.DueDate).ThenBy(s => s.IssueDate).ThenBy(s => s.Number).ToList();

    /// <summary>
    /// Undo of an allocation together with all allocations of its group; cash allocations release their cash operation,
    /// whose report must be open. Refused while the group belongs to an issued compensation.
    /// </summary>
    public Task UndoAllocationAsync(Guid allocationId, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Read untracked, only to learn the allocation's group.
            var allocation = await db.Allocations.AsNoTracking().SingleOrDefaultAsync(a => a.Id == allocationId, ct)
                ?? throw new NotFoundException(nameof(Allocation), allocationId);
            // The undo is refused while the group belongs to an active compensation, and the
            // message names that compensation's number.
            var compensation = await db.CompensationLines.Join(db.Compensations, l => l.CompensationId, c => c.Id, (l, c) => new { l, c })
                .Where(x => x.l.Group == allocation.Group && x.c.Status == CompensationStatus.Active)
                .Select(x => x.c.Number).FirstOrDefaultAsync(ct);
            if (compensation is not null) throw new DomainException("allocation_in_compensation", compensation);
            // The whole group is undone, so both sides of a pair lose their allocation together.
            var group = await db.Allocations.AsNoTracking().Where(a => a.Group == allocation.Group).ToListAsync(ct);
            foreach (var part in group)
            {
                // Only cash allocations carry an operation id.
                if (part.OperationId is { } operationId)
                {
                    // Tracked, because Release changes the operation. RequireOpen on its report
                    // runs first, so a closed report aborts the whole undo.
                    var operation = await db.Operations.SingleAsync(o => o.Id == operationId, ct);
                    (await db.CashReports.SingleAsync(r => r.Id == operation.ReportId, ct)).RequireOpen();
                    // Gives back the amount this allocation used, so the cash operation can be
                    // allocated again.
                    operation.Release(part.Used);
                }
                (await LoadAsync(part.SettlementId, ct)).RemoveAllocation(part.Id);
            }
        }, cancellationToken);

    /// <summary>Open summary for one kind: count, amount, paid and overdue remainder.</summary>
    public async Task<SettlementSummaryDto> SummaryAsync(SettlementKind kind, SettlementScope scope, CancellationToken cancellationToken, Guid? customerId = null)
    {
        // One day is used for the overdue test.
        var today = calendar.Today;
        // A null customer id keeps all customers.
        var query = Scoped(kind, scope, today).Where(s => customerId == null || s.CustomerId == customerId);
        // Grouping by a constant aggregates everything in one query.
        var agg = await query.GroupBy(_ => 1).Select(g => new
        {
            Count = g.Count(), Amount = g.Sum(s => s.Amount), Settled = g.Sum(s => s.SettledAmount),
            Overdue = g.Where(s => s.DueDate < today).Sum(s => s.Amount - s.SettledAmount)
        }).SingleOrDefaultAsync(cancellationToken);
        // No rows gives null and all zeros. The open remainder is Amount minus Settled. Overdue
        // counts only entries due strictly before today.
        return agg is null ? new SettlementSummaryDto(0, 0, 0, 0, 0) : new SettlementSummaryDto(agg.Count, agg.Amount, agg.Settled, agg.Amount - agg.Settled, agg.Overdue);
    }

    /// <summary>Aging buckets of the unsettled remainder by days past due: not due, 1–30, 31–60, 61–90, over 90.</summary>
    public async Task<AgingDto> AgingAsync(SettlementKind kind, Guid? customerId, CancellationToken cancellationToken)
    {
        // Unsettled entries only; the remainder of each is Amount minus SettledAmount.
        var today = calendar.Today;
        var open = await Scoped(kind, SettlementScope.Unsettled, today).Where(s => customerId == null || s.CustomerId == customerId)
            .Select(s => new { s.DueDate, Remaining = s.Amount - s.SettledAmount }).ToListAsync(cancellationToken);
        // Days past due are today minus the due day, and both bounds are inclusive. Example: due
        // 10 days ago gives 10, the 1–30 bucket; due today gives 0, not due.
        decimal Bucket(int from, int to) => open.Where(s => today.DayNumber - s.DueDate.DayNumber >= from && today.DayNumber - s.DueDate.DayNumber <= to).Sum(s => s.Remaining);
        // MinValue and MaxValue make the first and last buckets open-ended, so every open entry
        // lands in exactly one bucket.
        return new AgingDto(Bucket(int.MinValue, 0), Bucket(1, 30), Bucket(31, 60), Bucket(61, 90), Bucket(91, int.MaxValue));
    }

    /// <summary>Největší dlužníci podle částky po splatnosti (1–50), s celkovým otevřeným zůstatkem a dny od nejstarší splatnosti.</summary>
    public async Task<IReadOnlyList<DebtorDto>> DebtorsAsync(int top, CancellationToken cancellationToken)
    {
        var today = calendar.Today;
        // Overdue receivables are grouped per customer. The name is the largest stored name, since
        // the snapshots may differ. Top is clamped, so 0 gives 1 and 200 gives 50.
        var rows = await Scoped(SettlementKind.Receivable, SettlementScope.Overdue, today)
            .Where(s => s.CustomerId != null)
            .GroupBy(s => s.CustomerId!.Value)
            .Select(g => new { CustomerId = g.Key, Name = g.Max(s => s.CustomerName), Overdue = g.Sum(s => s.Amount - s.SettledAmount), Oldest = g.Min(s => s.DueDate) })
            .OrderByDescending(r => r.Overdue).Take(Math.Clamp(top, 1, 50)).ToListAsync(cancellationToken);
        // The second query is limited to the customers already ranked.
        var ids = rows.Select(r => r.CustomerId).ToList();
        // The full unsettled remainder per customer, including entries not yet due, so it can
        // exceed the overdue figure.
        var remaining = await db.Settlements.AsNoTracking()
            .Where(s => s.Kind == SettlementKind.Receivable && s.Status != SettlementStatus.Settled
                && s.CustomerId != null && ids.Contains(s.CustomerId.Value))
            .GroupBy(s => s.CustomerId!.Value)
            .Select(g => new { Id = g.Key, Remaining = g.Sum(s => s.Amount - s.SettledAmount) })
            .ToDictionaryAsync(r => r.Id, r => r.Remaining, cancellationToken);
        // Days since the oldest overdue due date; since only entries due before today are
        // included, this is at least 1.
        return rows.Select(r => new DebtorDto(r.CustomerId, r.Name ?? "", r.Overdue, remaining.GetValueOrDefault(r.CustomerId), today.DayNumber - r.Oldest.DayNumber)).ToList();
    }

    /// <summary>Unsettled remainder of a customer's receivables.</summary>
    public async Task<decimal> OpenReceivablesAsync(Guid customerId, CancellationToken cancellationToken) =>
        await db.Settlements.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Kind == SettlementKind.Receivable && s.Status != SettlementStatus.Settled)
            .SumAsync(s => s.Amount - s.SettledAmount, cancellationToken);

    /// <summary>Mapping settlement → DTO including its allocations ordered by date.</summary>
    internal static SettlementDto ToDto(Settlement s, DateOnly today, IReadOnlySet<Guid> lockedOperations,
        IReadOnlyDictionary<Guid, (Guid Id, string Number)>? compensations = null, IReadOnlyDictionary<Guid, string>? supplierDocuments = null) =>
        new(s.Id, s.Kind, s.Number, s.Source, s.SourceDocumentId, s.CustomerId, s.CustomerName, s.Description, s.IssueDate, s.DueDate, s.PaymentMethod, s.Amount,
            s.SettledAmount, s.Remaining, s.Status, s.DaysOverdue(today),
            s.Allocations.OrderBy(a => a.Date).Select(a => new AllocationDto(a.Id, a.Date, a.Amount, a.CounterpartId, a.CounterpartNumber, a.OperationId, a.OperationId is { } o && lockedOperations.Contains(o),
                    compensations is not null && compensations.TryGetValue(a.Group, out var byId) ? byId.Id : null,
                    compensations is not null && compensations.TryGetValue(a.Group, out var byNumber) ? byNumber.Number : null) { CurrencyAmount = a.CurrencyAmount, PaidAmount = a.PaidAmount, ExchangeDifference = a.PaidAmount is { } paid ? (s.Kind == SettlementKind.Receivable ? paid - a.Amount : a.Amount - paid) : null }).ToList(),
            s.SourceDocumentId is { } source && supplierDocuments is not null && supplierDocuments.TryGetValue(source, out var document) ? document : null)
        { Currency = s.Currency, CurrencyAmount = s.CurrencyAmount, CurrencyRemaining = s.CurrencyRemaining, ExchangeRate = s.ExchangeRate };

    /// <summary>
    /// Cash operations of the settlements' allocations whose cash report is closed.
    /// </summary>
    async Task<IReadOnlySet<Guid>> LockedOperationsAsync(IEnumerable<Settlement> list, CancellationToken cancellationToken)
    {
        // Distinct operation ids of the cash allocations only.
        var operations = list.SelectMany(s => s.Allocations).Where(a => a.OperationId is not null).Select(a => a.OperationId!.Value).Distinct().ToList();
        // With no cash allocations, an empty set is returned without a query.
        if (operations.Count == 0) return new HashSet<Guid>();
        // An operation is locked when its cash report is closed; ToDto marks such allocations, and
        // undoing them is refused by RequireOpen.
        return (await db.Operations.AsNoTracking().Join(db.CashReports.AsNoTracking(), o => o.ReportId, r => r.Id, (o, r) => new { o, r })
            .Where(x => operations.Contains(x.o.Id) && x.r.Status == CashReportStatus.Closed).Select(x => x.o.Id).ToListAsync(cancellationToken)).ToHashSet();
    }

    /// <summary>
    /// Unsettled and Overdue exclude settled entries, and Overdue also needs a due date before
    /// today. Any other scope keeps every status.
    /// </summary>
    IQueryable<Settlement> Scoped(SettlementKind kind, SettlementScope scope, DateOnly today) => scope switch
    {
        SettlementScope.Unsettled => db.Settlements.AsNoTracking().Where(s => s.Kind == kind && s.Status != SettlementStatus.Settled),
        SettlementScope.Overdue => db.Settlements.AsNoTracking().Where(s => s.Kind == kind && s.Status != SettlementStatus.Settled && s.DueDate < today),
        _ => db.Settlements.AsNoTracking().Where(s => s.Kind == kind),
    };

    /// <summary>
    /// Tracked, with allocations, for every write path that changes a settlement. An unknown id
    /// throws NotFound.
    /// </summary>
    async Task<Settlement> LoadAsync(Guid id, CancellationToken cancellationToken) =>
        await db.Settlements.Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == id, cancellationToken)
        ?? throw new NotFoundException(nameof(Settlement), id);

    /// <summary>
    /// Načtení odběratele položky; je povinný a musí existovat.
    /// </summary>
    private async Task<(Guid? CustomerId, string Name, string? TaxId)> CustomerAsync(Guid? customerId, CancellationToken cancellationToken)
    {
        // A missing customer id is refused.
        if (customerId is not { } id) throw new DomainException("settlement_customer_required");
        // An id the customer lookup does not return is refused.
        if (!(await customers.GetAsync([id], cancellationToken)).TryGetValue(id, out var customer)) throw new DomainException("customer_unknown");
        // The customer's id, name and tax id are returned as stored in the lookup.
        return (customer.Id, customer.Name, customer.TaxId);
    }

    private async Task PaymentMethodAsync(string? code, CancellationToken cancellationToken)
    {
        // Blank codes are skipped, and others are trimmed before the check, matching what Clean
        // stores.
        if (!string.IsNullOrWhiteSpace(code)) await dictionaries.EnsurePaymentMethodAsync(code.Trim(), cancellationToken);
    }

    /// <summary>
    /// Blank or whitespace becomes null; other values are trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
