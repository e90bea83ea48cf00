using System.Security.Claims;
using Microsoft.EntityFrameworkCore;

using PrileNix.Contracts.Server;
using PrileNix.Contracts.Documents;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

public sealed class SalesOrderDeleting(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    IStockDocumentChanges stock,
    IStockReservationService reservations,
    IEnumerable<IOrderPaymentsInfo> paymentsInfo,
    IDocumentHistory history,
    ICurrentUser user,
    IEnumerable<ISalesOrderDeleteGuard> guards,
    ISystemLog? log = null)
{
    /// <summary>Куда записывается реальное удаление документа.</summary>
    private readonly SalesDbContext db = db;

    /// <summary>В чём выполняется удаление документа целиком.</summary>
    private readonly IUnitOfWork unitOfWork = unitOfWork;

    /// <summary>Как убирается складское движение отгрузки продажи.</summary>
    private readonly IStockDocumentChanges stock = stock;

    /// <summary>Как снимается резерв заказа.</summary>
    private readonly IStockReservationService reservations = reservations;

    /// <summary>Как понять, что заказ уже оплачивали.</summary>
    private readonly IEnumerable<IOrderPaymentsInfo> paymentsInfo = paymentsInfo;

    /// <summary>Куда записывается пометка об удалении в историю документа.</summary>
    private readonly IDocumentHistory history = history;

    /// <summary>Кто сейчас работает программой: попадёт в сообщение об удалении в системный журнал.</summary>
    private readonly ICurrentUser user = user;

    /// <summary>Кто ещё откажется удалять продажу, со своими причинами.</summary>
    private readonly IEnumerable<ISalesOrderDeleteGuard> guards = guards;

    /// <summary>Куда сообщить об удалении продажи.</summary>
    private readonly ISystemLog? log = log;

    /// <summary>
    /// Собирает все замечания к удалению продажи, ничего не меняя.
    /// </summary>
    public async Task<DeletePreviewDto> PreviewAsync(Guid id, ClaimsPrincipal principal, CancellationToken cancellationToken)
    {
        var order = await LoadAsync(id, tracked: false, cancellationToken);
        var notices = await NoticesAsync(order, principal, cancellationToken);

        return DeletePreviews.Of(order.Id, order.Number, notices, permission => Granted(principal, permission), 0);
    }

    /// <summary>
    /// Проверяет всё заново на отслеживаемой записи, сверяет номер, введённый оператором,
    /// снимает складские движения отгрузок и резерв и только потом удаляет продажу целиком.
    /// </summary>
    public Task<DeleteResultDto> DeleteAsync(Guid id, DeleteRequest request, ClaimsPrincipal principal, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The order is reloaded with tracking inside the unit of work, so the checks and the
            // removal act on the same record.
            var order = await LoadAsync(id, tracked: true, ct);
            var notices = await NoticesAsync(order, principal, ct);

            // Unlike the preview, this checks the number the operator typed against the order
            // number. Any refusal throws, so the unit of work makes no changes.
            if (DeletePreviews.Refusal(notices, permission => Granted(principal, permission), order.Number, request.Number, byNumber: true) is { } refused)
            {
                throw new DomainException(refused.Code, refused.Argument);
            }

            // The snapshot is taken after the checks pass but before any stock movement,
            // reservation or the order itself is touched.
            var snapshot = Snapshot(order);

            // Shipment stock movements are removed newest first. The list is copied before the
            // loop starts, so the loop runs over a fixed set of shipments.
            foreach (var shipment in order.Shipments.OrderByDescending(s => s.ShippedAt).ToList())
            {
                await stock.DeleteAsync(shipment.MovementId, ct);
            }

            if (order.HoldsReservations)
            {
                await reservations.ReleaseAsync(SalesOrderService.Reference(order), ct);
            }

            // Only Advisory notices go into the history entry. Blocking and effect notices are left
            // out.
            var remarks = string.Join("; ", notices.Where(n => n.Kind == DeleteNoticeKind.Advisory)
                .Select(n => n.Argument is null ? n.Code : $"{n.Code}: {n.Argument}"));

            // Remarks are cut to 1000 characters, so 1500 characters of remarks keep the first
            // 1000. An empty string is stored as null.
            history.Record("sales.order", order.Id, order.Number, "Deleted", snapshot, null, remarks.Length == 0 ? null : remarks[..Math.Min(remarks.Length, 1000)]);
            order.Delete();
            db.Orders.Remove(order);

            // The log is optional. An unknown user name is written as an empty string.
            log?.Write(SystemLogEvent.Audit("sales.orders", "Audit.sales.order_deleted", order.Number, user.UserName ?? ""));

            return new DeleteResultDto(order.Number, Array.Empty<string>());
        }, cancellationToken);

    /// <summary>
    /// Перечень всего, что помешает удалить продажу или удалится вместе с ней:
    /// запрет, связанные документы, оплаты, отгрузки, резерв, замечания проверок.
    /// </summary>
    private async Task<List<DeleteNotice>> NoticesAsync(SalesOrder order, ClaimsPrincipal principal, CancellationToken ct)
    {
        var notices = new List<DeleteNotice>();

        // A missing permission becomes a notice instead of an exception, so the preview can still
        // list everything else.
        if (!Granted(principal, "sales.orders.delete"))
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_delete_forbidden", null));
        }

        // Query filters are ignored, so documents hidden by the context's filters still block the
        // deletion. Only the first number found is reported.
        var document = await db.Documents.IgnoreQueryFilters().Where(d => d.OrderId == order.Id).Select(d => d.Number).FirstOrDefaultAsync(ct);

        if (document is not null)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "order_has_documents", document));
        }

        foreach (var info in paymentsInfo)
        {
            // The loop stops at the first provider that reports payments, so at most one notice
            // comes from it.
            if ((await info.GetAsync(order.Id, ct)).Count > 0)
            {
                notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "order_has_payments", order.Number));
                break;
            }
        }

        // Payments stored locally add the same notice only if no provider has already added it.
        if (await db.Payments.AnyAsync(p => p.OrderId == order.Id, ct)
            && !notices.Any(n => n.Code == "order_has_payments"))
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "order_has_payments", order.Number));
        }

        // The preview lists shipments oldest first.
        notices.AddRange(order.Shipments.OrderBy(s => s.ShippedAt).Select(s => new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "goods_issue", s.MovementNumber)));

        if (order.HoldsReservations)
        {
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "order_reservations", order.Number));
        }

        var deletion = new SalesOrderDeletion(order.Id, order.Number);

        foreach (var guard in guards)
        {
            notices.AddRange(await guard.CheckAsync(deletion, ct));
        }

        return notices;
    }

    /// <summary>
    /// Загружает продажу вместе со строками и отгрузками. Для проверки без отслеживания, для удаления — с отслеживанием.
    /// </summary>
    private async Task<SalesOrder> LoadAsync(Guid id, bool tracked, CancellationToken ct)
    {
        IQueryable<SalesOrder> query = db.Orders.Include(o => o.Lines).Include(o => o.Shipments).Where(o => o.Id == id);

        if (!tracked)
        {
            query = query.AsNoTracking();
        }

        return await query.SingleOrDefaultAsync(ct) ?? throw new NotFoundException(nameof(SalesOrder), id);
    }

    /// <summary>
    /// A null permission counts as granted.
    /// </summary>
    private static bool Granted(ClaimsPrincipal principal, string? permission) =>
        permission is null || principal.HasClaim("permission", permission);

    /// <summary>Запись истории: без этого состава строк её не восстановить, движение уже снято.</summary>
    private static object Snapshot(SalesOrder o) => new
    {
        o.Number,
        status = o.Status.ToString(),
        date = o.CreatedAt,
        customerName = o.CustomerName,
        customerOrderNumber = o.CustomerOrderNumber,
        session = o.Note,
        total = o.GrossTotal,
        o.Currency,
        lines = o.Lines.OrderBy(l => l.No).Select(l => new { item = $"{l.No}. {l.Name}", l.Quantity, shipped = l.ShippedQuantity, price = l.NetPrice, vatRate = l.VatRate }).ToList()
    };
}
