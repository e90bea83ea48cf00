/*
 * Cancels or deletes a sales document after checking whether that is allowed, reversing what the
 * document caused in stock, orders and payments. PreviewAsync and RemoveAsync both load the
 * document, ask SalesDocumentRemoval for the mode and build the same notice list through
 * NoticesAsync. The preview only reports those notices. RemoveAsync turns them into a refusal or
 * goes on to undo the stock movements, the order invoicing and the payments. It then writes
 * history and an audit entry for either a cancellation or a deletion.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Anulowanie lub usunięcie dokumentu sprzedaży. Skutki dokumentu cofa się przez moduły,
/// które je wytworzyły: usunięcie wydania i zwrotu magazynowego, cofnięcie fakturowania
/// zamówienia wraz z jego wydaniami, usunięcie płatności dokumentu i odpięcie zaliczki.
/// Całość wykonuje się w jednej transakcji i trafia do historii dokumentu.
/// </summary>
public sealed class SalesDocumentCancelling // guardrail:no-line-limit — cykl anulowania z cofaniem skutków
{
    /// <summary>
    /// Window around the document's issue time in which a payment counts as taken at the counter
    /// together with the document. Duration() makes it apply in both directions.
    /// </summary>
    private static readonly TimeSpan CounterPayment = TimeSpan.FromMinutes(2);

    private readonly SalesDbContext db;
    private readonly IUnitOfWork unitOfWork;
    private readonly IStockDocumentChanges stock;
    private readonly IStockQuery stockQuery;
    private readonly SalesOrderService orders;
    private readonly SalesPaymentMode paymentMode;
    private readonly IDocumentHistory history;
    private readonly IBusinessCalendar calendar;
    private readonly ICurrentUser user;
    private readonly TimeProvider clock;
    private readonly SalesDocumentRemoval removal;
    private readonly IEnumerable<ISalesDocumentCancelGuard> guards;
    private readonly ISystemLog log;

    public SalesDocumentCancelling(SalesDbContext db, IUnitOfWork unitOfWork, IStockDocumentChanges stock,
                                   IStockQuery stockQuery, SalesOrderService orders, SalesPaymentMode paymentMode,
                                   IDocumentHistory history, IBusinessCalendar calendar, ICurrentUser user,
                                   TimeProvider clock, SalesDocumentRemoval removal,
                                   IEnumerable<ISalesDocumentCancelGuard> guards,
                                   ISystemLog? log = null)
    {
        this.db = db;
        this.unitOfWork = unitOfWork;
        this.stock = stock;
        this.stockQuery = stockQuery;
        this.orders = orders;
        this.paymentMode = paymentMode;
        this.history = history;
        this.calendar = calendar;
        this.user = user;
        this.clock = clock;
        this.removal = removal;
        this.guards = guards;
        // The log is optional, so every write below goes through a null-conditional call.
        this.log = log!;
    }

    public async Task<DeletePreviewDto> PreviewAsync(Guid id, ClaimsPrincipal principal, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters lets already cancelled or otherwise filtered documents be found, so
        // the notices can explain why they cannot be removed again.
        var document = await db.Documents.IgnoreQueryFilters().AsNoTracking()
                               .Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, cancellationToken)
                       ?? throw new NotFoundException(nameof(SalesDocument), id);
        var mode = await ModeAsync(cancellationToken);
        var notices = await NoticesAsync(document, mode, principal, cancellationToken);
        return DeletePreviews.Of(document.Id, document.Number, notices, p => Granted(principal, p),
                                 document.Type is SalesDocumentType.Correction
                                              or SalesDocumentType.AdvanceCorrection
                                              or SalesDocumentType.SyvarioRefund
                                              or SalesDocumentType.ReceiptReturn ? 1 : 0) with
        {
            Cancels = mode == DocumentRemovalMode.Cancel
        };
    }

    public Task<DeleteResultDto> RemoveAsync(Guid id, DeleteRequest request, ClaimsPrincipal principal,
                                             CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded tracked, unlike the preview, because the document is changed or removed and
            // then saved by the unit of work.
            var document = await db.Documents.IgnoreQueryFilters()
                                   .Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, ct)
                           ?? throw new NotFoundException(nameof(SalesDocument), id);
            var mode = await ModeAsync(ct);
            var notices = await NoticesAsync(document, mode, principal, ct);
            // The refusal is decided before any change is made, so a blocked request leaves stock,
            // the order and payments untouched. Delete mode also passes the number the user typed
            // to DeletePreviews for comparison with the document number.
            if (DeletePreviews.Refusal(notices, p => Granted(principal, p), document.Number, request.Number,
                                       mode == DocumentRemovalMode.Delete) is { } refusal)
            {
                throw new DomainException(refusal.Code, refusal.Argument);
            }

            // Snapshot and timestamp are taken before anything is reversed, so history shows the
            // document as it was and every step shares one time.
            var snapshot = Snapshot(document);
            var issued = clock.GetUtcNow();
            if (document.GoodsIssueId is { } goodsIssueId) await stock.DeleteAsync(goodsIssueId, ct);
            if (document.StockReturnId is { } rid) await stock.DeleteAsync(rid, ct);

            // Zamówienie cofa się dopiero teraz, gdy wszystkie rejestry pozwalają się usunąć.
            IReadOnlyList<string> shortage = [];
            var order = await InvoicedOrderAsync(document, true, ct);
            if (order is not null)
            {
                // Shipment movements are removed newest first, reversing the order in which they
                // were shipped.
                foreach (var shipment in order.Shipments.OrderByDescending(s => s.ShippedAt))
                {
                    await stock.DeleteAsync(shipment.MovementId, ct);
                }
                // Undoing the invoice only after the shipments are gone lets ReserveMissingAsync
                // reserve stock that those deletions returned. Any line still missing is reported,
                // e.g. a line with 2.5 missing gives "Name: 2.5".
                order.UndoInvoice(document.Number, user.UserName, issued, calendar.Today);
                await orders.ReserveMissingAsync(order, null, ct);
                shortage = order.Lines.Where(l => l.MissingQuantity > 0)
                                .Select(l => $"{l.Name}: {l.MissingQuantity:0.####}").ToList();
            }

            var payments = db.Payments;
            // Payments booked on this document are removed outright.
            payments.RemoveRange(await payments.Where(p => p.DocumentId == document.Id).ToListAsync(ct));
            // Payments that point to this document as their advance invoice are kept and only
            // unlinked from it.
            foreach (var payment in await db.Payments.Where(p => p.AdvanceInvoiceId == document.Id)
                                            .ToListAsync(ct)) payment.UnlinkAdvanceInvoice();
            // Only purely advisory notices are carried into history, joined with "; ", e.g.
            // "advance_refund_stays: Z/5; order_not_reserved: Pen: 3".
            var alerts = string.Join("; ", notices.Where(n => n.Kind == DeleteNoticeKind.Advisory)
                                                  .Select(n => n.Argument is null ? n.Code : $"{n.Code}: {n.Argument}"));

            if (mode == DocumentRemovalMode.Delete)
            {
                // History is written before the entity is removed. The note is null when there are
                // no alerts and is cut to 1000 characters otherwise.
                history.Record("sales.document", document.Id, document.Number, "Deleted", snapshot, null,
                               alerts.Length == 0 ? null : alerts[..Math.Min(alerts.Length, 1000)]);
                document.Delete();
                db.Documents.Remove(document);
                log?.Write(SystemLogEvent.Audit("sales.documents", "Audit.sales.document_deleted",
                                                document.Number, user.UserName ?? ""));
            }
            else
            {
                // Cancel mode keeps the document and marks it cancelled. The note joins the stored
                // cancel reason with the alerts, skipping empty parts, and is also cut to 1000
                // characters.
                document.Cancel(request.Reason, user.UserName, issued);
                var note = string.Join("; ", new[] { document.CancelReason, alerts }
                                             .Where(n => !string.IsNullOrEmpty(n)));
                history.Record("sales.document", document.Id, document.Number, "Cancelled", snapshot, null,
                               note[..Math.Min(note.Length, 1000)]);
                log?.Write(SystemLogEvent.Audit("sales.documents", "Audit.sales.document_cancelled",
                                                document.Number, user.UserName ?? ""));
            }

            return new DeleteResultDto(document.Number, shortage);
        }, cancellationToken);

    /// <summary>
    /// The mode decides between flagging the document as cancelled and removing it.
    /// </summary>
    private Task<DocumentRemovalMode> ModeAsync(CancellationToken ct) => removal.ModeAsync(ct);

    /// <summary>
    /// Powody odmowy i ostrzeżenia dla anulowania lub usunięcia dokumentu, łącznie z uwagami
    /// zgłoszonymi przez strażników innych modułów.
    /// </summary>
    private async Task<List<DeleteNotice>> NoticesAsync(SalesDocument document, DocumentRemovalMode mode,
                                                        ClaimsPrincipal principal, CancellationToken ct)
    {
        var notices = new List<DeleteNotice>();
        // A type without a delete permission returns a single notice, so no further checks run for
        // it.
        var permission = SalesPermissions.DeleteOf(document.Type);
        if (permission is null) return [new DeleteNotice(DeleteNoticeKind.Blocking, "document_delete_type", null)];
        if (!Granted(principal, permission)) notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_delete_forbidden", null));
        // An already cancelled document in Cancel mode likewise returns only this notice, dropping
        // a permission notice added just above.
        if (document.IsCancelled && mode == DocumentRemovalMode.Cancel)
        {
            return [new DeleteNotice(DeleteNoticeKind.Blocking, "document_cancelled", document.Number)];
        }
        if (document.IsArchived || document.ImportSource is not null)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_archived", document.Number));
        }
        if (document.SourceType is not null)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_from_source",
                                         document.SourceNumber ?? document.SourceType));
        }
        // An advance document is blocked once an invoice or receipt exists on the same order. The
        // first such number found is shown.
        if (document.IsAdvanceDocument && document.OrderId is { } advanceOrder && await db.Documents
                .Where(d => d.OrderId == advanceOrder && (d.Type == SalesDocumentType.Invoice ||
                                                          d.Type == SalesDocumentType.Receipt))
                .Select(d => d.Number).FirstOrDefaultAsync(ct) is { } final)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "advance_final_invoice", final));
        }
        // An advance invoice's unlinked payment needs acknowledgement, while for other advance
        // documents the refund simply stays and is only reported.
        if (document.IsAdvanceDocument && document.OrderId is not null)
        {
            notices.Add(document.Type == SalesDocumentType.AdvanceInvoice
                        ? new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "advance_payment_unlinked", document.OrderNumber)
                        : new DeleteNotice(DeleteNoticeKind.Advisory, "advance_refund_stays", document.OrderNumber));
        }
        // A document that another document corrects, or names as its original, cannot be removed.
        // The first such number is reported.
        if (await db.Documents.Where(d => d.CorrectedDocumentId == document.Id || d.OriginalDocumentId == document.Id)
                    .Select(d => d.Number).FirstOrDefaultAsync(ct) is { } correction)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_delete_corrected", correction));
        }
        if (document.GoodsIssueNumber is { } goods)
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "goods_issue", goods));
        if (document.StockReturnNumber is { } back)
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "stock_return", back));
        // Only an invoice or receipt that closed an order gets here. Each of its shipments is
        // listed in shipping order before the order confirmation notice.
        if (await InvoicedOrderAsync(document, false, ct) is { } order)
        {
            notices.AddRange(order.Shipments.OrderBy(s => s.ShippedAt)
                                  .Select(s => new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "goods_issue",
                                                                s.MovementNumber)));
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "order_confirmed", order.Number));
            if (await ShortageAsync(order, ct) is { Length: > 0 } shortage)
            {
                notices.Add(new DeleteNotice(DeleteNoticeKind.Advisory, "order_not_reserved", shortage));
            }
        }
        if (paymentMode.Enabled)
        {
            var issued = document.IssuedAt;
            // Only payments not yet transferred are checked. An order payment goes back to the
            // order. A payment created within two minutes of issue counts as a counter payment:
            // issued 10:00, paid 10:01:30 gives payment_counter, while 10:03 blocks with
            // document_paid_here.
            foreach (var payment in await db.Payments.AsNoTracking()
                                            .Where(p => p.DocumentId == document.Id && p.TransferredAt == null)
                                            .ToListAsync(ct))
            {
                notices.Add(payment.OrderPaymentId is not null
                            ? new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "order_payment_back", document.OrderNumber)
                            : (payment.CreatedAt - issued).Duration() <= CounterPayment
                            ? new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "payment_counter", Amount(payment.Amount))
                            : new DeleteNotice(DeleteNoticeKind.Blocking, "document_paid_here", null));
            }
        }
        // Other modules' guards get only ids, number, type, date, order and line ids, and their
        // notices are appended after the local ones.
        var deletion = new SalesDocumentCancellation(document.Id, document.Number, document.Type, document.IssuedAt,
                                                     document.OrderId, document.Lines.Select(l => l.Id).ToList());
        foreach (var guard in guards) notices.AddRange(await guard.CheckAsync(deletion, ct));
        return notices;
    }

    private async Task<SalesOrder?> InvoicedOrderAsync(SalesDocument document, bool tracked, CancellationToken ct)
    {
        // Only invoices and receipts tied to an order can have invoiced it.
        if (document.OrderId is not { } orderId || document.Type is not (SalesDocumentType.Invoice
                                                                        or SalesDocumentType.Receipt))
        {
            return null;
        }
        // The order must still be in Invoiced status. Tracking is requested by RemoveAsync, which
        // changes the order, and skipped by the preview.
        var query = db.Orders.Include(o => o.Lines).Include(o => o.Shipments)
                      .Where(o => o.Id == orderId && o.Status == SalesOrderStatus.Invoiced);
        return await (tracked ? query : query.AsNoTracking()).SingleOrDefaultAsync(ct);
    }

    private async Task<string?> ShortageAsync(SalesOrder order, CancellationToken ct)
    {
        // Only reserving, non-service lines are considered. With none, the empty string makes the
        // caller's Length check skip the notice.
        var lines = order.Lines.Where(l => l.Reserve && !l.IsService).ToList();
        if (lines.Count == 0) return "";
        // Stock is read for all products but kept only for the order's warehouse.
        var available = (await stockQuery.GetStockAsync(lines.Select(l => l.ProductId).Distinct().ToArray(), ct))
                        .Where(s => s.WarehouseId == order.WarehouseId)
                        .ToDictionary(s => s.ProductId, s => s.Available);
        // Quantities on the order's shipment movements are summed per product, because deleting
        // those movements would put them back into stock.
        var back = (await stock.GetLinesAsync(order.Shipments.Select(s => s.MovementId).ToArray(), ct))
                   .Values.SelectMany(l => l).GroupBy(l => l.ProductId)
                   .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        // The needed quantity is the reserve quantity capped at the line quantity. For example,
        // Quantity 10 with ReserveQuantity 8 needs 8; with 3 available and 4 coming back, 1 is
        // short and gives "Name: 1".
        return string.Join(", ", lines.Select(l => (l.Name, shortage: Math.Min(l.ReserveQuantity ?? l.Quantity, l.Quantity)
                                                  - available.GetValueOrDefault(l.ProductId)
                                                  - back.GetValueOrDefault(l.ProductId)))
                                       .Where(l => l.shortage > 0)
                                       .Select(l => $"{l.Name}: {l.shortage:0.####}"));
    }

    /// <summary>
    /// A null permission counts as granted. Otherwise the principal needs a "permission" claim with
    /// exactly that value.
    /// </summary>
    private static bool Granted(ClaimsPrincipal principal, string permission) =>
        permission is null || principal.HasClaim("permission", permission);
    /// <summary>
    /// Two decimals with group separators in the current culture, e.g. 1234.5 as "1,234.50" under
    /// en-US.
    /// </summary>
    private static string Amount(decimal amount) => amount.ToString("N2", CultureInfo.CurrentCulture);
    /// <summary>
    /// Anonymous copy of header totals and lines, the lines ordered by No and named like "3.
    /// Product", stored as the history entry's prior state.
    /// </summary>
    private static object Snapshot(SalesDocument d) => new
    {
        d.Number, Type = d.Type.ToString(), d.IssuedAt, d.SoldOn, d.CustomerName, d.CustomerTaxId, d.CustomerAddress,
        d.PaymentMethod, d.DueDate, d.OrderNumber, d.CorrectedNumber, d.GoodsIssueNumber, d.StockReturnNumber,
        d.FiscalNumber, d.Notes, d.NetTotal, d.VatTotal, d.GrossTotal, d.Currency, d.CurrencyGross,
        Lines = d.Lines.OrderBy(l => l.No).Select(l => new
        {
            Name = $"{l.No}. {l.ProductName}", l.Quantity, l.Unit, l.NetPrice, l.GrossPrice, l.VatRate,
            l.NetValue, l.VatValue
        }).ToList()
    };
}
