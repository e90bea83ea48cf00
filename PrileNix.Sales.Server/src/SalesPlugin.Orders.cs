/*
 * Registers the sales-order HTTP endpoints on a route group: reads, create and edit, confirm,
 * reservation actions, shipping and short closing, the shortage-reason list, invoicing, reopen,
 * cancel and deletion. Each handler gets its services from dependency injection and hands the work
 * to SalesOrderService, OrderShippingService, SalesLineRules or SalesOrderDeleting. Every endpoint
 * is gated by RequirePermission, and several bodies are checked by WithValidation before the
 * handler runs. Both read endpoints map entities through the shared ToDtosAsync. Confirm and ship
 * each turn an extra permission into a boolean flag that is passed to the service.
 */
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
    static void MapOrders(RouteGroupBuilder group)
    {
        // Routes are relative to the group, so the URL prefix comes from whoever supplies the
        // group.
        group.MapGet("/", async (SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
        {
            // Returns at most ListLimit orders, newest CreatedAt first, with lines and shipments
            // but without history. AsNoTracking fits a read-only query. AsSplitQuery loads each
            // included collection in its own query, so lines are not multiplied by shipments in
            // one joined result.
            var orders = await db.Orders.AsNoTracking().AsSplitQuery().Include(o => o.Lines).Include(o => o.Shipments).OrderByDescending(o => o.CreatedAt).Take(ListLimit).ToListAsync(ct);
            return await ToDtosAsync(orders, db, products, stock, ct);
        }).RequirePermission("sales.orders.view");

        group.MapGet("/{id:guid}", async (Guid id, SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
        {
            // Unlike the list, this also loads History. An unknown id throws NotFoundException
            // instead of returning null.
            var order = await db.Orders.AsNoTracking().AsSplitQuery().Include(o => o.Lines).Include(o => o.Shipments).Include(o => o.History)
                .SingleOrDefaultAsync(o => o.Id == id, ct) ?? throw new NotFoundException(nameof(SalesOrder), id);
            // Wraps the single order in a one-element list so it gets the same ToDtosAsync mapping
            // as the list. Index 0 always exists because exactly one order goes in.
            return (await ToDtosAsync([order], db, products, stock, ct))[0];
        }).RequirePermission("sales.orders.view");

        // створення замовлення — тим самим серверним правилом, що й у редакторі
        group.MapPost("/", async (CreateSalesOrderRequest request, SalesOrderService service, SalesLineRules rules, CancellationToken ct) =>
        {
            // A null order id means there is no existing order to compare against. The rule check
            // runs first, so a rejected request never reaches CreateAsync.
            await rules.EnsureOrderAllowedAsync(request, null, ct);
            // The response carries only the new order's id.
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

        // The body is optional. A missing body is replaced with a default
        // ReleaseReservationRequest, so the service never receives null.
        group.MapPost("/{id:guid}/reservation/release", async (Guid id, ReleaseReservationRequest? request,
            SalesOrderService service, CancellationToken ct) =>
            await service.ReleaseReservationAsync(id, request ?? new ReleaseReservationRequest(), ct))
            .RequirePermission("sales.orders.reservations");

        // Completing a reservation takes no body, only the order id from the route.
        group.MapPost("/{id:guid}/reservation/complete", async (Guid id, SalesOrderService service, CancellationToken ct) =>
            await service.CompleteReservationAsync(id, ct)).RequirePermission("sales.orders.reservations");

        // Order shipment
        group.MapPost("/{id:guid}/ship", async (Guid id, ShipSalesOrderRequest request,
            OrderShippingService service, ClaimsPrincipal user, CancellationToken ct) =>
        {
            // The over-reserve flag is read straight from the principal's "permission" claims, not
            // through IAuthorizationService as in confirm. A user without the claim ships with
            // false.
            var overReserve = user.HasClaim("permission", "sales.orders.ship_over");
            // Whatever ShipAsync returns is sent back with status 200.
            return Results.Ok(await service.ShipAsync(id, request ?? new ShipSalesOrderRequest(), overReserve, ct));
        }).RequirePermission("sales.orders.ship");

        // Reading shipment state needs the ship permission, not the view permission.
        group.MapGet("/{id:guid}/shipment", async (Guid id, OrderShippingService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)).RequirePermission("sales.orders.ship");

        // Close-short
        group.MapPost("/{id:guid}/close-short", async (Guid id, CloseOrderShortRequest request,
            OrderShippingService service, CancellationToken ct) =>
        {
            // Closing short returns 204 with no body. The request has already passed
            // WithValidation before this line runs.
            await service.CloseShortAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<CloseOrderShortRequest>().RequirePermission("sales.orders.ship");

        // Shortage reasons can be read with the view permission, while saving or deleting them
        // needs manage.
        group.MapGet("/shortage-reasons", async (OrderShippingService service, CancellationToken ct) =>
            await service.AllReasonsAsync(ct)).RequirePermission("sales.orders.view");

        group.MapPut("/shortage-reasons", async (SaveShortageReasonRequest request,
            OrderShippingService service, CancellationToken ct) =>
        {
            // The validated request goes to SaveReasonAsync as a whole, and the endpoint answers
            // 204.
            await service.SaveReasonAsync(request, ct);
            return Results.NoContent();
        }).WithValidation<SaveShortageReasonRequest>().RequirePermission("sales.orders.manage");

        group.MapDelete("/shortage-reasons/{code}", async (string code, OrderShippingService service, CancellationToken ct) =>
        {
            // The reason code comes from the route segment as a plain string, with no route
            // constraint.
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
            // This endpoint never issues for a plugin (byPlugin stays false). Any supplied rate has
            // already passed the right check above.
            return Results.Ok(new CreatedResponse((await service.InvoiceAsync(id, ct, request)).Id));
        }).RequirePermission("sales.documents.issue");

        // Редагування замовлення — той самий клієнтський контракт, що й створення
        group.MapPut("/{id:guid}", async (Guid id, CreateSalesOrderRequest request, SalesOrderService service, SalesLineRules rules, CancellationToken ct) =>
        {
            // Passing the id lets the same rule used on create account for the order being edited.
            // The check comes before UpdateAsync, so a rejected edit changes nothing.
            await rules.EnsureOrderAllowedAsync(request, id, ct);
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<CreateSalesOrderRequest>().RequirePermission("sales.orders.manage");

        // Повторне відкриття замовлення
        group.MapPost("/{id:guid}/reopen", async (Guid id, ReopenOrderRequest request, SalesOrderService service, CancellationToken ct) =>
        {
            // Only Reason is taken from the request, and ReopenOrderRequest has already been
            // validated.
            await service.ReopenAsync(id, request.Reason, ct);
            return Results.NoContent();
        }).WithValidation<ReopenOrderRequest>().RequirePermission("sales.orders.reopen");

        // Скасування замовлення
        group.MapPost("/{id:guid}/cancel", async (Guid id, SalesOrderService service, CancellationToken ct) =>
        {
            // Cancel takes no body, only the order id.
            await service.CancelAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("sales.orders.manage");

        // шаблонне видалення — той самий контракт, що в решти проводок
        group.MapGet("/{id:guid}/delete-preview", async (Guid id, ClaimsPrincipal user, SalesOrderDeleting deleting, CancellationToken ct) =>
            await deleting.PreviewAsync(id, user, ct)).RequirePermission("sales.orders.view");

        // Deletion is a POST with a DeleteRequest body, not an HTTP DELETE. The caller's principal
        // is handed to SalesOrderDeleting, and the endpoint itself only requires the view
        // permission, the same as the preview.
        group.MapPost("/{id:guid}/delete", async (Guid id, DeleteRequest request, ClaimsPrincipal user, SalesOrderDeleting deleting, CancellationToken ct) =>
            await deleting.DeleteAsync(id, request, user, ct)).RequirePermission("sales.orders.view");
    }

    /// <summary>
    /// Builds form options from an enum, passing each member name twice to FormOptionDto.
    /// Enum.GetNames orders names by underlying value, so for enum { Draft, Confirmed } the result
    /// is [("Draft","Draft"), ("Confirmed","Confirmed")].
    /// </summary>
    internal static List<FormOptionDto> EnumOptions<TEnum>() where TEnum : struct, Enum =>
        Enum.GetNames<TEnum>().Select(name => new FormOptionDto(name, name)).ToList();
}
