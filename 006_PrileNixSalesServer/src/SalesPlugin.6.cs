using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Forms;
using PrileNix.Domain;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server;

public sealed partial class SalesPlugin : IServerPlugin
{
    const int ListLimit = 500;

    static void MapOrders(RouteGroupBuilder group)
    {
        group.MapGet("/", async (SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
        {
            // Split query keeps the two collection includes from multiplying rows. Only the newest
            // ListLimit orders are returned. History is not loaded here, so list DTOs carry an
            // empty history.
            var orders = await db.Orders.AsNoTracking().AsSplitQuery().Include(o => o.Lines).Include(o => o.Shipments).OrderByDescending(o => o.CreatedAt).Take(ListLimit).ToListAsync(ct);
            return await ToDtosAsync(orders, db, products, stock, ct);
        }).RequirePermission("sales.orders.view");

        group.MapGet("/{id:guid}", async (Guid id, SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
        {
            // Unlike the list, the single-order view also loads History. An unknown id throws
            // NotFoundException instead of returning null.
            var order = await db.Orders.AsNoTracking().AsSplitQuery().Include(o => o.Lines).Include(o => o.Shipments).Include(o => o.History)
                .SingleOrDefaultAsync(o => o.Id == id, ct) ?? throw new NotFoundException(nameof(SalesOrder), id);
            // ToDtosAsync returns exactly one DTO per input order, in input order, so [0] is this
            // order.
            return (await ToDtosAsync([order], db, products, stock, ct))[0];
        }).RequirePermission("sales.orders.view");

        // створення замовлення — тим самим серверним правилом, що й у редакторі
        group.MapPost("/", async (CreateSalesOrderRequest request, SalesOrderService service, SalesLineRules rules, CancellationToken ct) =>
        {
            // Rules run before anything is created. Without an id they judge the request as a new
            // order.
            await rules.EnsureOrderAllowedAsync(request, ct: ct);
            return Results.Ok(new CreatedResponse((await service.CreateAsync(request, ct)).Id));
        }).WithValidation<CreateSalesOrderRequest>().RequirePermission("sales.orders.manage");

        // confirm: credit override comes from the permission
        group.MapPost("/{id:guid}/confirm", async (Guid id, ConfirmSalesOrderRequest request,
            SalesOrderService service, ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
            await service.ConfirmAsync(id, ct, (await authorization.AuthorizeAsync(user, "Permission:sales.orders.credit_override")).Succeeded, request))
            .RequirePermission("sales.orders.manage");

        // Серверні дефолти резервування.
        group.MapGet("/reservation-defaults", async (SalesOrderService service, CancellationToken ct) =>
            await service.ReservationDefaultsAsync(ct)).RequirePermission("sales.orders.view");

        // Reservation extend/release/complete
        group.MapPost("/{id:guid}/reservation/extend", async (Guid id, ExtendReservationRequest request,
            SalesOrderService service, CancellationToken ct) =>
            await service.ExtendReservationAsync(id, request, ct)).RequirePermission("sales.orders.reservations");

        // The body may be omitted. An empty request then stands in for default release options.
        group.MapPost("/{id:guid}/reservation/release", async (Guid id, ReleaseReservationRequest? request,
            SalesOrderService service, CancellationToken ct) =>
            await service.ReleaseReservationAsync(id, request ?? new ReleaseReservationRequest(), ct))
            .RequirePermission("sales.orders.reservations");

        group.MapPost("/{id:guid}/reservation/complete", async (Guid id, SalesOrderService service, CancellationToken ct) =>
            await service.CompleteReservationAsync(id, ct)).RequirePermission("sales.orders.reservations");

        // Order shipment
        group.MapPost("/{id:guid}/ship", async (Guid id, ShipSalesOrderRequest request,
            OrderShippingService service, ClaimsPrincipal user, CancellationToken ct) =>
        {
            // Over-reserve shipping is read straight from a "permission" claim. A missing claim
            // only makes this false; it does not reject the call.
            var overReserve = user.HasClaim("permission", "sales.orders.ship_over");
            return Results.Ok(await service.ShipAsync(id, request ?? new ShipSalesOrderRequest(), overReserve, ct));
        }).RequirePermission("sales.orders.ship");

        group.MapGet("/{id:guid}/shipment", async (Guid id, OrderShippingService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)).RequirePermission("sales.orders.ship");

        // Close-short
        group.MapPost("/{id:guid}/close-short", async (Guid id, CloseOrderShortRequest request,
            OrderShippingService service, CancellationToken ct) =>
        {
            await service.CloseShortAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<CloseOrderShortRequest>().RequirePermission("sales.orders.ship");

        group.MapGet("/shortage-reasons", async (OrderShippingService service, CancellationToken ct) =>
            await service.AllReasonsAsync(ct)).RequirePermission("sales.orders.view");

        group.MapPut("/shortage-reasons", async (SaveShortageReasonRequest request,
            OrderShippingService service, CancellationToken ct) =>
        {
            await service.SaveReasonAsync(request, ct);
            return Results.NoContent();
        }).WithValidation<SaveShortageReasonRequest>().RequirePermission("sales.orders.manage");

        group.MapDelete("/shortage-reasons/{code}", async (string code, OrderShippingService service, CancellationToken ct) =>
        {
            await service.DeleteReasonAsync(code, ct);
            return Results.NoContent();
        }).RequirePermission("sales.orders.manage");

        // Invoice issue
        group.MapPost("/{id:guid}/invoice", async (Guid id, IssueDocumentRequest? request,
            SalesOrderService service, ClaimsPrincipal user, CancellationToken ct) =>
        {
            // rate-less issue is ungated; a supplied rate needs the dedicated right
            if (request?.ExchangeRate is not null && !user.HasClaim("permission", "sales.documents.exchange_rate"))
                throw new DomainException("document_rate_not_allowed");
            // This endpoint always passes acceptRateNow: false. Any supplied rate has already
            // passed the right check above.
            return Results.Ok(new CreatedResponse((await service.InvoiceAsync(id, ct, request, acceptRateNow: false)).Id));
        }).RequirePermission("sales.documents.issue");

        // Редагування замовлення — той самий клієнтський контракт, що й створення
        group.MapPut("/{id:guid}", async (Guid id, CreateSalesOrderRequest request, SalesOrderService service, SalesLineRules rules, CancellationToken ct) =>
        {
            // Passing the id lets the rules treat the request as an edit of this order rather than
            // a new one.
            await rules.EnsureOrderAllowedAsync(request, id, ct);
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<CreateSalesOrderRequest>().RequirePermission("sales.orders.manage");

        // Повторне відкриття замовлення
        group.MapPost("/{id:guid}/reopen", async (Guid id, ReopenOrderRequest request, SalesOrderService service, CancellationToken ct) =>
        {
            // Reason is passed on as given. Its checks come from the ReopenOrderRequest validator.
            await service.ReopenAsync(id, request.Reason, ct);
            return Results.NoContent();
        }).WithValidation<ReopenOrderRequest>().RequirePermission("sales.orders.reopen");

        // Скасування замовлення
        group.MapPost("/{id:guid}/cancel", async (Guid id, SalesOrderService service, CancellationToken ct) =>
        {
            await service.CancelAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("sales.orders.manage");

        // шаблонне видалення — той самий контракт, що в решти проводок
        group.MapGet("/{id:guid}/delete-preview", async (Guid id, ClaimsPrincipal user, SalesOrderDeleting deleting, CancellationToken ct) =>
            await deleting.PreviewAsync(id, user, ct)).RequirePermission("sales.orders.view");

        // The endpoint gate is only the view permission. The caller is passed on to DeleteAsync
        // together with the request.
        group.MapPost("/{id:guid}/delete", async (Guid id, DeleteRequest request, ClaimsPrincipal user, SalesOrderDeleting deleting, CancellationToken ct) =>
            await deleting.DeleteAsync(id, request, user, ct)).RequirePermission("sales.orders.view");
    }

    // Batch-resolves captions once per graph; status labels are NOT on the wire
    // (the client resolves them from /api/forms/options/{resource} by value).
    internal static async Task<List<SalesOrderDto>> ToDtosAsync(List<SalesOrder> orders, SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct)
    {
        // Taken once so every order's reservation state is judged against the same instant.
        var now = DateTimeOffset.UtcNow;

        // One query per related table for the whole batch instead of one per order. An empty order
        // list gives empty maps.
        var orderIds = orders.Select(o => o.Id).ToHashSet();
        // Orders with no reservations have no key here. The lookup below then yields null, which
        // is replaced by an empty list.
        var reservationsByOrder = (await db.Reservations.AsNoTracking().Where(r => orderIds.Contains(r.OrderId)).ToListAsync(ct))
            .GroupBy(r => r.OrderId).ToDictionary(g => g.Key, g => g.ToList());
        // Shipments come from this separate query with their lines. The DTO uses these rather than
        // the Shipments included on the order.
        var shipmentsByOrder = (await db.Shipments.AsNoTracking().Include(s => s.Lines).Where(s => orderIds.Contains(s.OrderId)).ToListAsync(ct))
            .GroupBy(s => s.OrderId).ToDictionary(g => g.Key, g => g.ToList());

        var customerIds = orders.Select(o => o.CustomerId).Distinct().ToArray();
        // Customers absent from this map yield null Inn and CardNumber rather than failing the
        // whole batch.
        var customerMap = await db.Customers.AsNoTracking().Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => (Inn: c.Inn, CardNumber: c.CardNumber), ct);

        var productIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToArray();
        var packagingIds = orders.SelectMany(o => o.Lines).Select(l => l.PackagingOptionId).Distinct().ToArray();
        // ToDictionary throws if two ProductRefs rows share a ProductId, so one row per product is
        // assumed. A product with no row gives null article and name.
        var productMap = (await db.ProductRefs.AsNoTracking().Where(p => productIds.Contains(p.ProductId)).ToListAsync(ct))
            .ToDictionary(p => p.ProductId);
        var packagingMap = (await db.PackagingOptionRefs.AsNoTracking().Where(p => packagingIds.Contains(p.PackagingOptionId)).ToListAsync(ct))
            .ToDictionary(p => p.PackagingOptionId);

        // Bill-of-materials support per product — the kit line can't be reserved (a kit is composed
        // of stocked items), so the reserve UI hides its action. Legacy orders may carry kit lines.
        var bomSupport = await products.HasBillOfMaterialsAsync(productIds, ct);

        // Select keeps input order, which callers indexing the result rely on.
        return orders.Select(order =>
        {
            var customer = customerMap.GetValueOrDefault(order.CustomerId, (Inn: (string?)null, CardNumber: (string?)null));
            var reservations = reservationsByOrder.GetValueOrDefault(order.Id);
            var shipments = shipmentsByOrder.GetValueOrDefault(order.Id);
            // Only the first loaded reservation is exposed as the order's reservation, and it is
            // null when there are none. A product absent from the BOM result counts as having no
            // bill of materials. History is sorted newest first.
            return new SalesOrderDto(
                order.Id, order.Number, order.CustomerId, order.WarehouseId, order.Status, order.BaseCurrency, order.TradeCurrency,
                order.TradeExchangeRate, order.VatMode, order.VatPercent, order.PaymentMethod, order.ClientOrderNumber, order.Notes,
                order.Description,
                customer.Inn, customer.CardNumber,
                order.SubtotalBase, order.VatBase, order.TotalBase, order.SubtotalTrade, order.VatTrade, order.TotalTrade,
                order.BackOrder, order.CreditOverride, order.CreditOverrideReason, order.CreatedAt, order.CreatedBy,
                order.Lines.Select(l => new SalesOrderLineDto(
                        l.Id, l.ProductId, productMap.GetValueOrDefault(l.ProductId)?.Article, productMap.GetValueOrDefault(l.ProductId)?.Name,
                        l.PackagingOptionId, packagingMap.GetValueOrDefault(l.PackagingOptionId)?.Name,
                        l.Quantity, l.Price, bomSupport.GetValueOrDefault(l.ProductId, false)))
                    .ToList(),
                (shipments ?? []).Select(s => new OrderShipmentDto(s.Id, s.Number, s.PostedAtAccounting,
                        s.Lines.Select(l => new OrderShipmentLineRow(l.Id, l.ProductId, productMap.GetValueOrDefault(l.ProductId)?.Article, productMap.GetValueOrDefault(l.ProductId)?.Name,
                            l.RequestedQty, l.DeliveredQty, l.UnitPrice, l.UnitCost)).ToList()))
                    .ToList(),
                ComputeReservationState(order.Status, reservations ?? [], now, order.ReminderAtLastReservedQty, TimeSpan.FromSeconds(OrderReservationPolicy.UnauthorizedReleaseSeconds)),
                reservations is { Count: > 0 } ? new OrderReservationDto(reservations[0].Id, reservations[0].ExpiresAt, reservations[0].PolicyStatus,
                        reservations[0].PolicyReleaseReason, reservations[0].AllowedModes, reservations[0].WorkingSetExpiresAt,
                        reservations[0].PolicyCheckedAt, reservations[0].LocationId, reservations[0].CreatedAt, reservations[0].CreatedBy) : null,
                order.History.Select(h => new OrderHistoryEntryDto(h.Id, h.CreatedAt, h.EventType, h.OldValue, h.NewValue, h.Reason, h.UserId, h.MetadataJson)).OrderByDescending(h => h.CreatedAt).ToList());
        }).ToList();
    }

    /// <summary>
    /// Each option uses the enum member name as both value and label, so labels are not localised
    /// here.
    /// </summary>
    internal static List<FormOptionDto> EnumOptions<TEnum>() where TEnum : struct, Enum =>
        Enum.GetNames<TEnum>().Select(name => new FormOptionDto(name, name)).ToList();
}
