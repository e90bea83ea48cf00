/*
 * Posts correction movements against earlier stock documents, each public call running inside one
 * unit of work. A receipt correction checks every returned quantity against what is still left on
 * the receipt after earlier corrections, then works out a value change from a cost basis. An issue
 * correction spreads the returned quantities over posted issues for the given references, newest
 * first, and reports whatever it cannot place. Both paths build lists of correction lines and hand
 * them to PostAsync, which numbers the correction, adds it to the context and has the movement
 * service post it.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Correction documents for posted receipts and for issues reversed
/// by returned stock.
/// </summary>
internal sealed class StockCorrections(
    InventoryDbContext db,
    IUnitOfWork unitOfWork,
    StockMovementService movements,
    INumberSequence numbers,
    TimeProvider clock) : IStockCorrections
{
    public Task<ReceiptCorrectionResult> CorrectReceiptAsync(
        Guid receiptId,
        IReadOnlyCollection<ReceiptCorrectionLine> lines,
        StockReference reference,
        string? note = null,
        CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The receipt is loaded with its lines because every check below reads them; an
            // unknown id throws NotFoundException.
            var receipt = await db.StockMovements
                .Include(m => m.Lines)
                .SingleOrDefaultAsync(m => m.Id == receiptId, ct)
                ?? throw new NotFoundException(nameof(StockMovement), receiptId);

            if (receipt.Type != Contracts.StockMovementType.Receipt)
            {
                // A non-receipt means a client naming a wrong document.
                throw new DomainException("correction_not_allowed", receipt.Number);
            }

            // Earlier corrections are read once and serve two purposes: the quantity bound and the
            // cost basis.
            var earlier = await EarlierAsync(receiptId, ct);
            var data = new List<CorrectionLineData>();
            // Lines returning zero or less are dropped, so they never throw and never appear in
            // the result.
            foreach (var line in lines.Where(l => l.ReturnedQuantity > 0))
            {
                // Only the first receipt line for the product is used; a product not on the
                // receipt throws.
                var receiptLine = receipt.Lines.FirstOrDefault(l => l.ProductId == line.ProductId)
                    ?? throw new DomainException("correction_product_unknown");

                // What the earlier corrections of this receipt already
                // booked for the product bounds this one.
                var alreadyReturned = earlier
                    .SelectMany(c => c.Lines)
                    .Where(l => l.ProductId == line.ProductId)
                    .ToList();
                // Example: the receipt line holds 10 and earlier corrections booked 3, so
                // remaining is 7.
                var remaining = receiptLine.Quantity - alreadyReturned.Sum(l => l.Quantity);
                if (line.ReturnedQuantity > remaining)
                {
                    // With remaining 7 and a request for 8 this throws, passing "7" in invariant
                    // culture with up to four decimals.
                    throw new DomainException(
                        "correction_quantity_exceeded",
                        receipt.Number,
                        remaining.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
                }

                // The cost basis is the unit price of the latest earlier
                // correction of this product, or else the receipt line's.
                var basis = earlier
                    .Where(c => c.Lines.Any(l => l.ProductId == line.ProductId))
                    .OrderByDescending(c => c.PostedAt)
                    .Select(c => c.Lines.First(l => l.ProductId == line.ProductId).UnitPrice)
                    .FirstOrDefault()
                    ?? receiptLine.UnitPrice
                    ?? 0m;

                // The returned quantity leaves at the basis; a new unit
                // price restates the value of what remains.
                var unitPrice = line.NewUnitPrice ?? basis;
                // Example: remaining 7, returned 2, basis 5, new price 6 gives -2*5 + (6-5)*5 =
                // -5; with no new price it gives -10.
                var valueChange = -line.ReturnedQuantity * basis
                                  + (unitPrice - basis) * (remaining - line.ReturnedQuantity);

                // The stored unit price is the new price when one is given, so it becomes the
                // basis for the next correction of this product.
                data.Add(new CorrectionLineData(line.ProductId, line.ReturnedQuantity, unitPrice, valueChange));
            }

            var correction = await PostAsync(receipt, data, reference, note, ct);
            // Only the returned value change is rounded, to two decimals away from zero; the line
            // data passed to PostAsync keeps the unrounded value.
            return new ReceiptCorrectionResult(
                correction.MovementId,
                correction.MovementNumber,
                data.Select(d => new ReceiptCorrectionLineResult(
                    d.ProductId, d.Quantity, d.UnitPrice ?? 0, Math.Round(d.ValueChange ?? 0, 2, MidpointRounding.AwayFromZero))).ToList());
        }, cancellationToken);

    public Task<IssueCorrectionResult> CorrectIssuesAsync(
        IReadOnlyCollection<StockReference> issuedFor,
        Guid warehouseId,
        IReadOnlyCollection<StockQuantity> returned,
        StockReference reference,
        string? note = null,
        CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The posted issues the return reverses, for every
            // reference named in @issuedFor.
            var issues = new List<StockMovement>();
            // Each reference is queried separately, and the results are limited to posted issues
            // out of the given warehouse.
            foreach (var source in issuedFor)
            {
                issues.AddRange(await db.StockMovements
                    .Include(m => m.Lines)
                    .Where(m => m.Type == Contracts.StockMovementType.Issue
                        && m.Status == StockMovementStatus.Posted
                        && m.SourceWarehouseId == warehouseId
                        && m.ReferenceType == source.Type
                        && m.ReferenceId == source.Id)
                    .ToListAsync(ct));
            }

            // Every correction doc already reducing any of these
            // issues, scanned per product against the quantities
            // the returns already offset.
            var issueIds = issues.Select(i => (Guid?)i.Id).ToList();
            // Unlike EarlierAsync, this reads only saved corrections.
            var earlier = await db.StockMovements
                .AsNoTracking()
                .Include(m => m.Lines)
                .Where(m => m.Type == Contracts.StockMovementType.IssueCorrection
                    && issueIds.Contains(m.CorrectedMovementId))
                .ToListAsync(ct);

            var perIssue = new Dictionary<StockMovement, List<CorrectionLineData>>();
            var unmatched = new List<StockQuantity>();
            // Returned quantities are summed per product first, so several entries for the same
            // product act as one.
            foreach (var entry in returned.GroupBy(r => r.ProductId)
                         .Select(g => (ProductId: g.Key, Quantity: g.Sum(r => r.Quantity))))
            {
                var remainingQuantity = entry.Quantity;
                // Newest issues are consumed first, with ties broken by descending number.
                // Example: return 5 where the newest issue has 3 left and an older one 4 gives
                // takes of 3 and 2.
                foreach (var issue in issues.OrderByDescending(i => i.PostedAt).ThenByDescending(i => i.Number))
                {
                    var line = issue.Lines.FirstOrDefault(l => l.ProductId == entry.ProductId);
                    if (line is null || remainingQuantity <= 0)
                    {
                        continue;
                    }

                    var reduced = earlier
                        .Where(c => c.CorrectedMovementId == issue.Id)
                        .SelectMany(c => c.Lines)
                        .Where(l => l.ProductId == entry.ProductId)
                        .Sum(l => l.Quantity);
                    // The quantity an issue line still allows is its issued quantity minus what
                    // earlier corrections of that issue already reduced.
                    var remaining = line.Quantity - reduced;
                    // Issue lines that are already fully reversed are skipped.
                    if (remaining <= 0)
                    {
                        continue;
                    }

                    var take = Math.Min(remainingQuantity, remaining);
                    if (!perIssue.TryGetValue(issue, out var issueLines))
                    {
                        // The dictionary is keyed by the tracked issue entity, giving one line
                        // list per issue.
                        perIssue[issue] = issueLines = new List<CorrectionLineData>();
                    }

                    issueLines.Add(
                        new CorrectionLineData(entry.ProductId, take, null, null));
                    remainingQuantity -= take;
                }

                // A quantity that no issue can absorb is reported back to the caller rather than
                // thrown.
                if (remainingQuantity > 0)
                {
                    unmatched.Add(new StockQuantity(entry.ProductId, remainingQuantity));
                }
            }

            var created = new List<IssuedStock>();
            // One correction document is posted per issue that received lines; issues with no
            // match get none.
            foreach (var (disposal, lines) in perIssue)
            {
                created.Add(await PostAsync(disposal, lines, reference, note, ct));
            }

            return new IssueCorrectionResult(created, unmatched);
        }, cancellationToken);

    /// <summary>
    /// Every correction already made directly against one document,
    /// both stored and only tracked so far.
    /// </summary>
    private async Task<List<StockMovement>> EarlierAsync(Guid correctedId, CancellationToken ct)
    {
        var persisted = await db.StockMovements
            .AsNoTracking()
            .Include(m => m.Lines)
            .Where(m => m.CorrectedMovementId == correctedId)
            .ToListAsync(ct);

        // Documents added in this unit of work and not yet saved are
        // taken from the change tracker as well.
        var earlier = persisted;
        // The persisted query cannot see entities that were added but not saved, so the change
        // tracker's Local view is added, skipping ids that are already present.
        earlier.AddRange(db.StockMovements.Local
            .Where(m => m.CorrectedMovementId == correctedId
                        && earlier.All(e => e.Id != m.Id)));

        return earlier;
    }

    private async Task<IssuedStock> PostAsync(
        StockMovement corrected,
        IReadOnlyList<CorrectionLineData> lines,
        StockReference reference,
        string? note,
        CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // Any document that is not a receipt gets an issue correction type.
        var type = corrected.Type == Contracts.StockMovementType.Receipt
            ? Contracts.StockMovementType.ReceiptCorrection
            : Contracts.StockMovementType.IssueCorrection;
        // The number comes from the sequence for the correction's document type, the corrected
        // warehouse's numbering and the current time.
        var number = await numbers.NextAsync(
            StockMovementService.DocumentType(type),
            await movements.NumberingAsync(corrected.WarehouseId, ct),
            now,
            ct);

        var correction = StockMovement.CreateCorrection(number, corrected, lines, now, note, reference);
        // The correction is added to the context before posting, which makes it visible to
        // EarlierAsync through Local until it is saved.
        db.StockMovements.Add(correction);
        await movements.PostAsync(correction, false, ct);

        return new IssuedStock(correction.Id, correction.Number);
    }
}
