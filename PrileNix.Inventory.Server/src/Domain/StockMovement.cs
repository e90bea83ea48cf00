/*
 * Models a stock movement document that starts as Draft from one of three factories (Create,
 * CreateInternal, CreateCorrection), each of which validates warehouses and lines before
 * returning. While in Draft, Change or ChangeInternal can replace the lines and header, but the
 * document's warehouse cannot change. Post applies each line to the shared StockLedger according
 * to Type, marks the document Posted and raises StockMovementPostedEvent. Revert applies the
 * opposite ledger operations and returns the document to Draft, so Post can run again. Lines are
 * always appended through Add, which numbers them consecutively.
 */
using PrileNix.Contracts.Events;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>Dokument ruchu magazynowego z pozycjami.</summary>
public sealed class StockMovement : AggregateRoot
{
    /// <summary>
    /// Holds the lines in insertion order; they are changed only through Add and Clear, so their
    /// numbers stay 1..n.
    /// </summary>
    private readonly List<StockMovementLine> _lines = [];

    /// <summary>
    /// Private so that instances come only from the factories, which set Number, Type, Status and
    /// the warehouses together.
    /// </summary>
    private StockMovement() { }

    /// <summary>Numer dokumentu.</summary>
    public string Number { get; private set; } = "";
    /// <summary>Typ ruchu.</summary>
    public StockMovementType Type { get; private set; }
    /// <summary>Status dokumentu.</summary>
    public StockMovementStatus Status { get; private set; }
    /// <summary>Magazyn źródłowy — obecność zależy od typu.</summary>
    public Guid? SourceWarehouseId { get; private set; }
    /// <summary>Magazyn docelowy — obecność zależy od typu.</summary>
    public Guid? TargetWarehouseId { get; private set; }
    /// <summary>Magazyn dokumentu — źródłowy lub, przy przyjęciu, docelowy.</summary>
    public Guid? WarehouseId => SourceWarehouseId ?? TargetWarehouseId;
    /// <summary>Uwagi.</summary>
    public string? Note { get; private set; }
    /// <summary>Typ dokumentu źródłowego; null — dokument ręczny.</summary>
    public string? ReferenceType { get; private set; }
    /// <summary>Identyfikator dokumentu źródłowego; null — dokument ręczny.</summary>
    public Guid? ReferenceId { get; private set; }
    /// <summary>Korygowany ruch — null dla ruchu zwykłego.</summary>
    public Guid? CorrectedMovementId { get; private set; }
    /// <summary>Numer korygowanego ruchu — zapamiętany przy tworzeniu korekty.</summary>
    public string? CorrectedNumber { get; private set; }
    /// <summary>Kiedy utworzony; ustawia system.</summary>
    public DateTimeOffset CreatedAt { get; private set; }
    /// <summary>Kiedy zaksięgowany.</summary>
    public DateTimeOffset? PostedAt { get; private set; }
    /// <summary>Pozycje w kolejności numerów.</summary>
    public IReadOnlyList<StockMovementLine> Lines => NumberedLines.InOrder(_lines);

    // Sekcja wewnętrzna (PET).
    public string? ReasonCode { get; private set; }
    /// <summary>
    /// These id and name pairs are copied as given from InternalDetails by SetInternal, with no
    /// lookup or check.
    /// </summary>
    public Guid? CostCenterId { get; private set; }
    public string? CostCenterName { get; private set; }
    public Guid? EmployeeId { get; private set; }
    public string? EmployeeName { get; private set; }
    public Guid? OrderId { get; private set; }
    public string? OrderNumber { get; private set; }
    public string? ProtocolDescription { get; private set; }
    public string? ProtocolPersons { get; private set; }

    /// <summary>
    /// Delegates to InternalStockDocuments, the same test that CreateInternal uses to accept a
    /// type.
    /// </summary>
    public bool IsInternal => InternalStockDocuments.IsInternal(Type);

    /// <summary>Tworzy wewnętrzny dokument magazynowy (PET).</summary>
    public static StockMovement CreateInternal(string number, StockMovementType type,
        Guid warehouseId, IReadOnlyList<InternalLineData> lines, InternalDetails details,
        DateTimeOffset now, string? note = null, StockReference? reference = null)
    {
        // CreateInternal accepts only internal types, while Create rejects them, so each type has
        // exactly one factory.
        if (!InternalStockDocuments.IsInternal(type))
            throw new ArgumentOutOfRangeException(nameof(type));
        var movement = new StockMovement
        {
            Number = Guard.NotEmpty(number, nameof(Number)),
            Type = type,
            Status = StockMovementStatus.Draft,
            CreatedAt = now,
            ReferenceType = reference?.Type,
            ReferenceId = reference?.Id
        };
        // SetInternal validates and fills the warehouses, lines and details; if it throws, no
        // movement is returned.
        movement.SetInternal(warehouseId, lines, details, note);
        return movement;
    }

    /// <summary>
    /// Zastępuje wiersze, magazyn i nagłówek wewnętrznego dokumentu szkicowego.
    /// Magazyn służy do numeracji i nie podlega zmianie przy edycji.
    /// </summary>
    public void ChangeInternal(Guid warehouseId, IReadOnlyList<InternalLineData> lines,
        InternalDetails details, string? note)
    {
        // Only drafts are editable; a posted document must be reverted first.
        if (Status != StockMovementStatus.Draft)
            throw new DomainException("movement_already_posted");
        // EnsureWarehouse compares against WarehouseId (source, or else target), so the warehouse
        // passed here must match the one fixed at creation.
        EnsureWarehouse(warehouseId);
        SetInternal(warehouseId, lines, details, note);
    }

    /// <summary>
    /// The new line's number is the count before adding plus one, e.g. the third line added gets No
    /// = 3.
    /// </summary>
    private void Add(StockMovementLine line)
    {
        line.No = _lines.Count + 1;
        _lines.Add(line);
    }

    private void SetInternal(Guid warehouseId, IReadOnlyList<InternalLineData> lines,
        InternalDetails details, string? note)
    {
        var warehouse = Required(warehouseId, "Warehouse");
        // Incoming internal types keep only a target warehouse, and InternalIssue and WriteOff
        // keep only a source; any other internal type gets the same warehouse on both sides.
        SourceWarehouseId = InternalStockDocuments.IsIncoming(Type) ? null : warehouse;
        TargetWarehouseId = Type is StockMovementType.InternalIssue
            or StockMovementType.WriteOff ? null : warehouse;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        // The Incoming flag takes part in grouping only for Repack; for every other type, merged
        // lines carry Incoming = false.
        var incoming = Type == StockMovementType.Repack;
        // For incoming types, lines with different unit prices stay separate. Otherwise lines of
        // one product merge and keep the first non-null price: quantities 2 at 10 and 3 at 12
        // become one line with quantity 5 at price 10.
        var byPrice = InternalStockDocuments.IsIncoming(Type);
        var merged = lines
            .GroupBy(l => (l.ProductId, Inc: incoming && l.Incoming,
                Price: byPrice ? (decimal?)l.UnitPrice : null))
            .Select(g => new InternalLineData(g.Key.ProductId,
                g.Sum(l => Guard.Positive(l.Quantity, nameof(l.Quantity))),
                g.Select(l => l.UnitPrice).FirstOrDefault(p => p.HasValue), g.Key.Inc))
            .ToList();
        // An empty input list ends up here, because there is nothing to group.
        if (merged.Count == 0) throw new DomainException("movement_has_no_lines");
        if (incoming)
        {
            // A repack must have at least one incoming line (the result) and at least one outgoing
            // line (a component).
            if (!merged.Any(l => l.Incoming) || merged.All(l => l.Incoming))
                throw new DomainException("repack_needs_both");
            // Grouping kept the incoming and outgoing lines of a product apart, so this catches a
            // product that appears on both sides.
            if (merged.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
                throw new DomainException("repack_same_product");
        }

        // This check runs before _lines.Clear and before the details are assigned, so when it
        // throws, the previous lines and internal details remain.
        if (InternalStockDocuments.NeedsReason(Type) && string.IsNullOrWhiteSpace(details.ReasonCode))
            throw new DomainException("movement_reason_required");

        // Clearing before re-adding restarts numbering at 1.
        _lines.Clear();
        foreach (var l in merged)
            Add(StockMovementLine.Internal(l));
        ReasonCode = string.IsNullOrWhiteSpace(details.ReasonCode) ? null : details.ReasonCode.Trim();
        CostCenterId = details.CostCenterId;
        CostCenterName = details.CostCenterName;
        EmployeeId = details.EmployeeId;
        EmployeeName = details.EmployeeName;
        OrderId = details.OrderId;
        OrderNumber = details.OrderNumber;
        // The protocol fields are stored only on a WriteOff; every other type gets null, whatever
        // was passed.
        ProtocolDescription = Type == StockMovementType.WriteOff
            && !string.IsNullOrWhiteSpace(details.ProtocolDescription) ? details.ProtocolDescription.Trim() : null;
        ProtocolPersons = Type == StockMovementType.WriteOff
            && !string.IsNullOrWhiteSpace(details.ProtocolPersons) ? details.ProtocolPersons.Trim() : null;
    }

    private void EnsureWarehouse(Guid? warehouseId)
    {
        // A null argument differs from any set WarehouseId, so it is rejected as well; the
        // exception carries the document number.
        if (warehouseId != WarehouseId)
            throw new DomainException("movement_warehouse_fixed", Number);
    }

    /// <summary>Tworzy dokument z listy pozycji o dodatnich ilościach.</summary>
    public static StockMovement Create(string number, StockMovementType type,
        Guid? sourceWarehouseId, Guid? targetWarehouseId,
        IEnumerable<StockQuantity> lines, DateTimeOffset now, string? note = null,
        StockReference? reference = null, IReadOnlyDictionary<Guid, decimal>? prices = null)
    {
        var movement = new StockMovement
        {
            Number = Guard.NotEmpty(number, nameof(Number)),
            Type = type,
            Status = StockMovementStatus.Draft,
            CreatedAt = now,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            ReferenceType = reference?.Type,
            ReferenceId = reference?.Id
        };
        // Type decides which warehouses are required. Receipt keeps only the target and Issue only
        // the source, and the other argument is ignored.
        switch (type)
        {
            case StockMovementType.Receipt:
                movement.TargetWarehouseId = Required(targetWarehouseId, "Target");
                break;
            case StockMovementType.Issue:
                movement.SourceWarehouseId = Required(sourceWarehouseId, "Source");
                break;
            case StockMovementType.Transfer:
                movement.SourceWarehouseId = Required(sourceWarehouseId, "Source");
                movement.TargetWarehouseId = Required(targetWarehouseId, "Target");
                // A transfer needs two different warehouses.
                if (movement.SourceWarehouseId == movement.TargetWarehouseId)
                    throw new DomainException("transfer_same_warehouse");
                break;
            default:
                // Corrections and internal types reach this branch, so they must be built by
                // CreateCorrection or CreateInternal.
                throw new ArgumentOutOfRangeException(nameof(type));
        }
        // One line is produced per product. Quantities are summed after each passes
        // Guard.Positive, e.g. 2 and 3 of product P become 5. The price is looked up by product in
        // prices, and a missing entry or a null dictionary gives null.
        foreach (var line in lines.GroupBy(l => l.ProductId))
            movement.Add(new StockMovementLine(line.Key, line.Sum(l => Guard.Positive(l.Quantity, nameof(l.Quantity))),
                prices != null && prices.TryGetValue(line.Key, out var price) ? price : null));
        // Thrown when lines is empty, because grouping then yields no line.
        if (movement._lines.Count == 0) throw new DomainException("movement_has_no_lines");
        return movement;
    }

    /// <summary>Tworzy dokument korygujący.</summary>
    public static StockMovement CreateCorrection(string number, StockMovement corrected,
        IReadOnlyList<CorrectionLineData> lines, DateTimeOffset now, string? note = null,
        StockReference? reference = null)
    {
        // Only a posted Receipt or Issue can be corrected; they map to ReceiptCorrection and
        // IssueCorrection, and anything else throws correction_not_allowed.
        var type = corrected?.Type switch
        {
            StockMovementType.Receipt when corrected.Status == StockMovementStatus.Posted
                => StockMovementType.ReceiptCorrection,
            StockMovementType.Issue when corrected.Status == StockMovementStatus.Posted
                => StockMovementType.IssueCorrection,
            _ => throw new DomainException("correction_not_allowed", corrected!.Number)
        };
        // The warehouses are copied from the corrected movement, so Post and Revert act on the
        // same stock levels; CorrectedNumber keeps its number for display.
        var movement = new StockMovement
        {
            Number = Guard.NotEmpty(number, nameof(Number)),
            Type = type,
            Status = StockMovementStatus.Draft,
            CreatedAt = now,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            ReferenceType = reference?.Type,
            ReferenceId = reference?.Id,
            SourceWarehouseId = corrected!.SourceWarehouseId,
            TargetWarehouseId = corrected.TargetWarehouseId,
            CorrectedMovementId = corrected.Id,
            CorrectedNumber = corrected.Number
        };
        foreach (var line in lines)
        {
            // Each product must exist in the corrected movement and may appear only once in the
            // correction.
            if (corrected.Lines.All(l => l.ProductId != line.ProductId)
                || movement._lines.Any(l => l.ProductId == line.ProductId))
                throw new DomainException("correction_product_unknown");
            // The quantity is passed on without a positivity guard; Post and Revert act only on
            // lines whose quantity is positive.
            movement.Add(StockMovementLine.Correction(line.ProductId, line.Quantity, line.UnitPrice, line.ValueChange));
        }
        if (movement._lines.Count == 0) throw new DomainException("movement_has_no_lines");
        return movement;
    }

    /// <summary>Ruch utworzony ręcznie, a nie skutek korekty.</summary>
    public bool IsManual => ReferenceType == null && CorrectedMovementId == null;

    /// <summary>Zastępuje magazyny, pozycje i uwagi dokumentu</summary>
    public void Change(Guid? sourceWarehouseId, Guid? targetWarehouseId,
        IEnumerable<StockQuantity> lines, string? note, IReadOnlyDictionary<Guid, decimal>? prices = null)
    {
        if (Status != StockMovementStatus.Draft)
            throw new DomainException("movement_already_posted");
        // A receipt is pinned by its target warehouse, and the other types by their source.
        EnsureWarehouse(Type == StockMovementType.Receipt ? targetWarehouseId : sourceWarehouseId);
        // Create rebuilds and validates the new content with this document's Number, Type and
        // CreatedAt, and throws for any Type other than Receipt, Issue or Transfer. Only the
        // warehouses, note and lines are copied back, so the reference fields stay as they were.
        var updated = Create(Number, Type, sourceWarehouseId, targetWarehouseId, lines,
            CreatedAt, note, prices: prices);
        SourceWarehouseId = updated.SourceWarehouseId;
        TargetWarehouseId = updated.TargetWarehouseId;
        Note = updated.Note;
        _lines.Clear();
        // Lines are re-added through Add, so they are renumbered from 1.
        foreach (var l in updated.Lines)
            Add(new StockMovementLine(l.ProductId, l.Quantity, l.UnitPrice));
    }

    /// <summary>Odwraca skutki zaksięgowanego dokumentu.</summary>
    public void Revert(StockLedger ledger)
    {
        // Only posted documents can be reverted.
        if (Status != StockMovementStatus.Posted)
            throw new DomainException("movement_not_posted");
        // Non-positive quantities are skipped, matching Post, which ignores them for corrections.
        foreach (var line in _lines.Where(l => l.Quantity > 0))
        {
            // Od miejsca odwrotnego do wskazanego w kodzie księgowania.
            switch (Type)
            {
                // Each case undoes Post for the same type; e.g. a receipt of 5 into warehouse W is
                // undone by issuing 5 from W.
                case StockMovementType.Receipt:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Issue(line.Quantity);
                    break;
                case StockMovementType.Issue:
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.Transfer:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Issue(line.Quantity);
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                // Posting a receipt correction issued stock from the target, so reverting it
                // receives that stock back.
                case StockMovementType.ReceiptCorrection:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.IssueCorrection:
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Issue(line.Quantity);
                    break;
                case StockMovementType.InternalReceipt:
                case StockMovementType.OpeningBalance:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Issue(line.Quantity);
                    break;
                case StockMovementType.InternalIssue:
                case StockMovementType.WriteOff:
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
            }
        }
        // Repack has no case in the switch above and is undone only here, in the reverse order of
        // Post.
        if (Type == StockMovementType.Repack)
        {
            // Spięcie: w jednym przebiegu — wynik wpierw, składniki po nim.
            foreach (var line in _lines.Where(l => l.Incoming))
                ledger.For(TargetWarehouseId!.Value, line.ProductId).Issue(line.Quantity);
            foreach (var line in _lines.Where(l => !l.Incoming))
                ledger.For(SourceWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
        }
        // PostedAt is left as it is, so a later Post keeps the first posting time.
        Status = StockMovementStatus.Draft;
    }

    /// <summary>Księguje pozycje wobec stanu.</summary>
    public void Post(StockLedger ledger, DateTimeOffset now, bool fromReservations = false,
        IReadOnlyDictionary<Guid, decimal>? reserved = null, bool belowStock = false)
    {
        // The reservations are copied into a new dictionary, so decrementing them never touches
        // the caller's data.
        var reservedLeft = reserved?.ToDictionary(p => p.Key, p => p.Value);
        // Draft is the only other status the shown code sets, so a reverted document can be posted
        // again.
        if (Status == StockMovementStatus.Posted)
            throw new DomainException("movement_already_posted");
        foreach (var line in _lines)
        {
            switch (Type)
            {
                case StockMovementType.Receipt:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.Issue:
                    // A reservation map takes precedence over fromReservations; with neither, the
                    // whole quantity is issued as a plain issue.
                    if (reservedLeft != null)
                    {
                        var level = ledger.For(SourceWarehouseId!.Value, line.ProductId);
                        // Część rozchodu pokrywa własna rezerwacja, reszta ponad nią.
                        var covered = Math.Min(reservedLeft.GetValueOrDefault(line.ProductId), line.Quantity);
                        if (covered > 0)
                        {
                            level.IssueReserved(covered, belowStock);
                            reservedLeft[line.ProductId] -= covered;
                        }
                        if (line.Quantity - covered > 0)
                            level.Issue(line.Quantity - covered, belowStock);
                    }
                    else if (fromReservations)
                        ledger.For(SourceWarehouseId!.Value, line.ProductId).IssueReserved(line.Quantity, belowStock);
                    else
                        ledger.For(SourceWarehouseId!.Value, line.ProductId).Issue(line.Quantity, belowStock);
                    break;
                case StockMovementType.Transfer:
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Issue(line.Quantity, belowStock);
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.ReceiptCorrection:
                    // A positive receipt-correction quantity takes stock out of the target
                    // warehouse; zero or negative quantities change nothing here.
                    if (line.Quantity > 0)
                        ledger.For(TargetWarehouseId!.Value, line.ProductId).Issue(line.Quantity, belowStock);
                    break;
                case StockMovementType.IssueCorrection:
                    if (line.Quantity > 0)
                        ledger.For(SourceWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.InternalReceipt:
                case StockMovementType.OpeningBalance:
                    ledger.For(TargetWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
                    break;
                case StockMovementType.InternalIssue:
                case StockMovementType.WriteOff:
                    ledger.For(SourceWarehouseId!.Value, line.ProductId).Issue(line.Quantity, belowStock);
                    break;
            }
        }
        // Components leave the source before the result enters the target; Revert runs these two
        // steps in the opposite order.
        if (Type == StockMovementType.Repack)
        {
            // Spięcie: jednym przebiegiem — wpierw składniki, potem wynik.
            foreach (var line in _lines.Where(l => !l.Incoming))
                ledger.For(SourceWarehouseId!.Value, line.ProductId).Issue(line.Quantity, belowStock);
            foreach (var line in _lines.Where(l => l.Incoming))
                ledger.For(TargetWarehouseId!.Value, line.ProductId).Receive(line.Quantity);
        }
        Status = StockMovementStatus.Posted;
        // ??= keeps the time of the first posting when a reverted document is posted again.
        PostedAt ??= now;
        // The event lists product and quantity in line-number order.
        Raise(new StockMovementPostedEvent(Id, Number, Type, SourceWarehouseId, TargetWarehouseId,
            Lines.Select(l => new StockMovementPostedLine(l.ProductId, l.Quantity)).ToList()));
    }

    /// <summary>
    /// Both null and Guid.Empty fail, and the exception carries the role name (Source, Target or
    /// Warehouse).
    /// </summary>
    private static Guid Required(Guid? warehouseId, string role) =>
        warehouseId is { } id && id != Guid.Empty
            ? id
            : throw new DomainException("warehouse_required", role);
}
