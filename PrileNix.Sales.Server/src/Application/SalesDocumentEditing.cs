using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Редактирование выписанной продажной накладной: перед перезаписью старый текст уходит в журнал,
/// а связанный заказ и его отгрузки следуют за новыми строками.
/// </summary>
public sealed class SalesDocumentEditing(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    IStockDocumentChanges stock,
    IProductCatalog products,
    IBusinessCalendar calendar,
    IDocumentHistory history,
    IEnumerable<ISalesDocumentEditGuard> guards,
    SalesDocumentRemoval removal)
{
    /// <summary>editability of an invoice for the working screen: whether its lines and its notes
    /// may be edited, the first warning a guard raises, and whether removal cancels the
    /// document</summary>
    public async Task<DocumentEditabilityDto> EditabilityAsync(Guid id, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters on purpose: for an archived one the verdict must be the archive's,
        // not a false not_found
        var document = await db.Documents.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesDocument), id);
        // A cancelled document reports this before any other reason.
        if (document.IsCancelled) return new(false, "document_cancelled", document.Number);
        // This is true when the notes are editable. The notes can stay editable even when the
        // lines are blocked.
        var notes = await NotesBlockAsync(document, cancellationToken) is null;
        var block = await BlockAsync(document, cancellationToken);
        (string Reason, string? Argument)? warning = null;
        // Guard warnings are only looked up when something can actually be edited, and the first
        // warning wins.
        if (block is null || notes)
            foreach (var guard in guards)
            {
                warning = await guard.WarningAsync(id, cancellationToken);
                if (warning is not null) break;
            }
        var removalMode = await removal.ModeAsync(cancellationToken);
        return new(block is null, block?.Reason, block?.Argument)
        {
            RemovalCancels = removalMode == DocumentRemovalMode.Cancel,
            NotesEditable = notes,
            Warning = warning?.Reason,
            WarningArgument = warning?.Argument
        };
    }

    /// <summary>notes edits alone, where the notes are not blocked; the old text goes to the
    /// journal the same way</summary>
    public Task UpdateNotesAsync(Guid id, string? notes, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var document = await db.Documents.Include(d => d.Lines)
                .SingleOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException(nameof(SalesDocument), id);
            // Only the notes block applies here, so notes can still change on a document whose
            // lines are locked.
            if (await NotesBlockAsync(document, ct) is var block && block is not null)
                throw new DomainException(block.Value.Reason, block.Value.Argument ?? document.Number);
            // An edit that normalizes to the stored text is a no-op and writes no journal entry.
            if (SalesDocumentNotes.Normalize(notes) == document.Notes) return;
            var before = Snapshot(document);
            document.ChangeNotes(notes);
            history.Record("sales.document", document.Id, document.Number, "Changed",
                before, Snapshot(document));
        }, cancellationToken);

    public Task UpdateAsync(Guid id, UpdateSalesDocumentRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var document = await db.Documents.Include(d => d.Lines)
                .SingleOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException(nameof(SalesDocument), id);
            if (await BlockAsync(document, ct) is var block && block is not null)
                throw new DomainException(block.Value.Reason, block.Value.Argument ?? document.Number);
            // The snapshot is taken before anything changes, so the journal's before value is the
            // issued state.
            var before = Snapshot(document);
            var customer = request.CustomerId is { } customerId
                ? await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct)
                    ?? throw new DomainException("customer_unknown")
                : null;
            var found = await products.GetAsync(request.Lines.Select(l => l.ProductId), ct);
            if (request.Lines.Any(l => !found.ContainsKey(l.ProductId)))
                throw new DomainException("product_unknown");
            // one line per product: the lookups below are keyed by product
            if (request.Lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
                throw new DomainException("order_duplicate_product");
            // the goods before the edit, so that stock moves by the difference only
            var oldGoods = Goods(document.Lines.Select(l => (l.ProductId, l.Quantity)), found);
            // Keyed by product, so if the old document had several lines for one product, the
            // first line's fields are used.
            var fields = document.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First().CustomFields);
            // a line that keeps its product, list price and discount keeps its price source;
            // any other line becomes manual
            var sources = document.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First());
            var lines = request.Lines.Select(l =>
            {
                var old = sources.GetValueOrDefault(l.ProductId);
                // Both the list price and the discount must match for the price source to survive.
                // A new product always becomes manual.
                var kept = old is not null && old.ListPrice == l.ListPrice && old.DiscountPercent == l.DiscountPercent;
                return (document.Reprice(l.ProductId, l.Name, l.Description, l.Quantity, l.ListPrice,
                    l.DiscountPercent, l.VatRate, l.VatCode) with
                    {
                        PriceSourceKind = kept ? sources[l.ProductId].PriceSourceKind : "manual",
                        PriceSourceText = kept ? sources[l.ProductId].PriceSourceText : null,
                    },
                    fields.GetValueOrDefault(l.ProductId));
            }).ToList();
            var local = calendar.Zone;
            // This is the calendar day of issue in the business time zone, which can differ from
            // the UTC day near midnight.
            var issuedToday = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(document.IssuedAt, local).DateTime);
            if (request.SplitPayment is { } refund) document.ChooseSplitPayment(refund);
            document.ChangeIssued(customer, request.PaymentMethod, request.DueDate, issuedToday, lines);
            // Null notes in the request leave the notes alone. The notes block is only checked
            // when the text would actually change.
            if (request.Notes is not null && SalesDocumentNotes.Normalize(request.Notes) != document.Notes)
            {
                if (await NotesBlockAsync(document, ct) is var noteBlock && noteBlock is not null)
                    throw new DomainException(noteBlock.Value.Reason, noteBlock.Value.Argument ?? document.Number);
                document.SetNotes(request.Notes);
            }

            // New goods totals, built the same way as oldGoods, so the two can be compared.
            var goods = Goods(request.Lines.Select(l => (l.ProductId, l.Quantity)), found);
            if (document.OrderId is { } orderId)
            {
                await ChangeOrderAsync(orderId, request, goods, oldGoods, ct);
                if (customer is not null)
                {
                    var order = await db.Orders.SingleAsync(o => o.Id == orderId, ct);
                    // The invoiced buyer is rewritten only when the chosen customer differs from
                    // the order's current one.
                    if (order.CustomerId != customer.Id) order.ChangeInvoicedBuyer(customer.Id,
                        customer.Name, customer.TaxId, customer.AddressText());
                }
            }
            else await ChangeDirectSaleAsync(document, goods, oldGoods, ct);
            history.Record("sales.document", document.Id, document.Number, "Changed", before,
                Snapshot(document));
        }, cancellationToken);

    /// <summary>the document's journal, for the tab that shows it</summary>
    public Task<IReadOnlyList<DocumentHistoryEntryDto>> HistoryAsync(Guid id, CancellationToken cancellationToken) =>
        history.ListAsync("sales.document", id, cancellationToken);

    /// <summary>why the lines of a document may not be edited: not a sale, archived or imported,
    /// made from another document, corrected by or correcting another one, or held by a
    /// guard</summary>
    private async Task<(string Reason, string? Argument)?> BlockAsync(SalesDocument document,
        CancellationToken ct)
    {
        if (document.Type is not (SalesDocumentType.Invoice or SalesDocumentType.Receipt))
            return ("document_type_not_sale", null);
        // Imported documents are refused with the same reason as archived ones.
        if (document.IsArchived || document.ImportSource is not null)
            return ("document_archived", document.Number);
        // When the source number is absent, the source type is shown instead.
        if (document.SourceType is not null) return ("document_from_source", document.SourceNumber ?? document.SourceType);
        // This blocks the document whether it is the one being corrected or the one doing the
        // correcting.
        if (await db.Documents.AnyAsync(d => d.CorrectedDocumentId == document.Id || d.OriginalDocumentId == document.Id, ct))
            return ("document_corrected", document.Number);
        foreach (var guard in guards)
            if (await guard.BlockReasonAsync(document.Id, ct) is { } block) return block;
        return null;
    }

    /// <summary>why the notes may not be edited: archived or imported, or held by a guard</summary>
    private async Task<(string Reason, string? Argument)?> NotesBlockAsync(SalesDocument document,
        CancellationToken ct)
    {
        if (document.IsArchived || document.ImportSource is not null)
            return ("document_archived", document.Number);
        foreach (var guard in guards)
            if (await guard.NotesBlockReasonAsync(document.Id, ct) is { } block) return block;
        return null;
    }

    /// <summary>
    /// Lines without a product and service products carry no stock. Quantities are summed per
    /// product, and a product missing from the catalogue result counts as goods.
    /// </summary>
    private static Dictionary<Guid, decimal> Goods(IEnumerable<(Guid ProductId, decimal Quantity)> lines,
        IReadOnlyDictionary<Guid, ProductSnapshot> found) =>
        lines.Where(l => l.ProductId != Guid.Empty && found.GetValueOrDefault(l.ProductId)?.IsService != true)
            .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

    /// <summary>a direct sale: the document's own movement carries the goods; none left — the
    /// movement is removed wholly</summary>
    private async Task ChangeDirectSaleAsync(SalesDocument document, Dictionary<Guid, decimal> goods,
        Dictionary<Guid, decimal> old, CancellationToken ct)
    {
        // With no movement, a document without goods is left alone, but one with goods is refused.
        if (document.GoodsIssueId is not { } movement)
        {
            if (goods.Count > 0) throw new DomainException("document_without_goods_issue", document.Number);
            return;
        }
        // When no goods are left, the movement is deleted and the document's reference to it is
        // cleared.
        if (goods.Count == 0)
        {
            await stock.DeleteAsync(movement, ct);
            document.ClearGoodsIssue();
        }
        else if (!Same(goods, old))
            await stock.ChangeAsync(movement, goods.Select(g => new StockQuantity(g.Key, g.Value)).ToList(), null, null, ct);
    }

    /// <summary>the order's lines follow the invoice; its shipments change by the difference only:
    /// more goes onto the newest shipment, less is taken from the newest onward, and a shipment
    /// left empty is removed</summary>
    private async Task ChangeOrderAsync(Guid orderId, UpdateSalesDocumentRequest request,
        Dictionary<Guid, decimal> goods, Dictionary<Guid, decimal> old, CancellationToken ct)
    {
        var order = await db.Orders.Include(o => o.Lines).Include(o => o.Shipments)
            .SingleAsync(o => o.Id == orderId, ct);
        order.ChangeInvoiced(request.Lines.Select(l =>
        {
            // an order line that keeps its discount keeps its line discount; one that also keeps
            // its list price keeps its price source and bindings
            var found = order.Lines.FirstOrDefault(o => o.ProductId == l.ProductId);
            // Keeping the line discount depends only on the discount percent.
            var kept = found is not null && found.DiscountPercent == l.DiscountPercent;
            // The price source, the header-discount flag and the price binding also need an
            // unchanged list price.
            var kept2 = kept && found!.ListPrice == l.ListPrice;
            return new OrderLineInput(l.ProductId, l.Quantity, l.ListPrice, l.VatRate, found?.CustomFields,
                l.Name, l.Description, l.DiscountPercent, VatCode: l.VatCode,
                IsService: found?.IsService ?? false)
            {
                LineDiscountPercent = kept ? found!.LineDiscountPercent : l.DiscountPercent,
                PriceSourceKind = kept2 ? found!.PriceSourceKind : "manual",
                PriceSourceText = kept2 ? found!.PriceSourceText : null,
                NoHeaderDiscount = kept2 && found!.NoHeaderDiscount,
                PriceBinding = kept2 && found!.PriceBinding,
            };
        }).ToList());
        // The order lines have already been rewritten, so when the goods totals are unchanged only
        // the shipments are skipped.
        if (Same(goods, old)) return;
        // Newest first: index 0 is the shipment that takes increases.
        var shipments = order.Shipments.OrderByDescending(s => s.ShippedAt).ToList();
        // Goods changed but the order has no shipment to move them through.
        if (shipments.Count == 0) throw new DomainException("document_without_goods_issue", order.Number);
        // Shipment quantities come from the stock movements themselves, not from the order lines,
        // and a movement with no lines counts as empty.
        var balances = await stock.GetLinesAsync(shipments.Select(s => s.MovementId), ct);
        // each shipment's quantities once the difference is applied
        var plan = shipments.ToDictionary(s => s.MovementId,
            s => balances.GetValueOrDefault(s.MovementId, []).ToDictionary(l => l.ProductId, l => l.Quantity));
        // The union makes a product that was removed from the invoice produce a negative delta
        // equal to its whole old quantity.
        foreach (var product in goods.Keys.Union(old.Keys))
        {
            var delta = goods.GetValueOrDefault(product) - old.GetValueOrDefault(product);
            // Shipments are sorted newest first, so an increase always lands on the newest one.
            // For example, old quantity 5 and new 8 add 3 to the newest shipment, whether or not
            // it already carries that product.
            if (delta > 0) { var newest = plan[shipments[0].MovementId]; newest[product] = newest.GetValueOrDefault(product) + delta; continue; }
            // A decrease is taken from the newest shipment backwards. For example, a delta of -4
            // against shipments holding 3 (newest) and 5 leaves 0 and 4. A delta of zero takes
            // nothing, because every step skips.
            foreach (var shipment in shipments)
            {
                var balance = plan[shipment.MovementId];
                var taken = Math.Min(-delta, balance.GetValueOrDefault(product));
                if (taken <= 0) continue;
                // A product taken down to zero is dropped from the plan, so a shipment emptied
                // this way ends up with an empty plan and is deleted below.
                balance[product] -= taken; if (balance[product] == 0) balance.Remove(product);
                delta += taken; if (delta == 0) break;
            }
        }
        foreach (var shipment in shipments)
        {
            var balance = plan[shipment.MovementId];
            var current = balances.GetValueOrDefault(shipment.MovementId, [])
                .ToDictionary(l => l.ProductId, l => l.Quantity);
            // Shipments whose planned quantities match their current stock lines are left
            // untouched, so only the shipments the difference reached are rewritten.
            if (Same(balance, current)) continue;
            if (balance.Count == 0)
            {
                await stock.DeleteAsync(shipment.MovementId, ct); order.RemoveShipment(shipment.MovementId);
            }
            else await stock.ChangeAsync(shipment.MovementId, balance.Select(l => new StockQuantity(l.Key, l.Value)).ToList(), null, null, ct);
        }
    }

    /// <summary>
    /// Two maps match only on identical keys and quantities. A key held at zero still counts, so
    /// {A: 0} differs from {}.
    /// </summary>
    private static bool Same(IReadOnlyDictionary<Guid, decimal> a, IReadOnlyDictionary<Guid, decimal> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var value) && value == p.Value);

    /// <summary>the values an edit may change, as the journal records them before and
    /// after</summary>
    private static object Snapshot(SalesDocument d) => new
    {
        d.CustomerName, d.CustomerTaxId, d.PaymentMethod, d.DueDate, d.Notes, d.SplitPaymentChosen,
        d.NetTotal, d.VatTotal, d.GrossTotal, d.Currency, d.CurrencyGross,
        Lines = d.Lines.Select(l => new { l.ProductName, l.Quantity, l.NetPrice, l.VatRate, l.NetValue }).ToList()
    };
}
