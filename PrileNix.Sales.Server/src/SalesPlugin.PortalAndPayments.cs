/*
 * Registers the sales plugin's HTTP routes. Staff routes cover customer portal accounts and
 * payments, and public routes under /portal serve customers. Each handler binds route GUIDs, the
 * request body and injected services, then passes the work to PortalService, PortalAuthService,
 * SalesPaymentService or the print renderer. It turns the outcome into a JSON body, Ok with a
 * CreatedResponse, NoContent, Accepted or a file. Staff routes are gated by named permissions via
 * RequirePermission. Public routes instead combine RequireCustomer, captcha and strict rate
 * limiting.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Printing;

namespace PrileNix.Sales.Server;

public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// Staff-side portal routes. The {id:guid} route parameter is a customer id on the /customers
    /// routes but a portal account id on the /portal-accounts routes, so the same name refers to
    /// different entities.
    /// </summary>
    private static void MapPortalAccounts(IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/customers/{id:guid}/portal-accounts", async (Guid id, PortalService portal, CancellationToken ct) =>
                await portal.AccountsAsync(id, ct))
            .RequirePermission("sales.orders.view");

        // The invite answers 200 Ok with the new identifier wrapped in a CreatedResponse, not 201,
        // and needs the stricter sales.portal.manage permission rather than the view permission
        // used for listing.
        endpoints.MapPost("/customers/{id:guid}/portal-accounts",
                async (Guid id, InvitePortalRequest request, PortalService portal, CancellationToken ct) =>
                Results.Ok(new CreatedResponse(await portal.InviteAsync(id, request, ct))))
            .WithValidation<InvitePortalRequest>()
            .RequirePermission("sales.portal.manage");

        // Only the IsActive flag of the body is passed on, so this route can toggle activation and
        // nothing else on the account.
        endpoints.MapPut("/portal-accounts/{id:guid}",
                async (Guid id, SetPortalAccountRequest request, PortalService portal, CancellationToken ct) =>
                {
                    await portal.SetActiveAsync(id, request.IsActive, ct);
                    return Results.NoContent();
                })
            .RequirePermission("sales.portal.manage");

        // Registered on the staff builder, not on the public /portal group built in
        // MapPublicEndpoints. It therefore carries a permission requirement, and the invite goes
        // through PortalAuthService rather than PortalService.
        endpoints.MapPost("/portal/invite",
                async (InviteCustomerRequest request, PortalAuthService auth, CancellationToken ct) =>
                Results.Ok(new CreatedResponse(await auth.InviteAsync(request, ct))))
            .WithValidation<InviteCustomerRequest>()
            .RequirePermission("sales.portal.manage");

        endpoints.MapPost("/portal-accounts/{id:guid}/reset-2fa",
                async (Guid id, PortalAuthService auth, ICurrentUser user, CancellationToken ct) =>
                {
                    // A null user name is replaced by "?", so the reset always receives a non-null
                    // actor name.
                    await auth.ResetTwoFactorAsync(id, user.UserName ?? "?", ct);
                    return Results.NoContent();
                })
            .RequirePermission("sales.portal.manage");

        endpoints.MapPost("/customers/{id:guid}/verify",
                async (Guid id, PortalService portal, CancellationToken ct) =>
                {
                    await portal.VerifyCustomerAsync(id, ct);
                    return Results.NoContent();
                })
            .RequirePermission("sales.customers.manage");
    }

    /// <summary>
    /// Payment routes for documents and orders. Viewing uses sales.orders.view, creating or
    /// receiving uses sales.payments.register, and reverting or refunding uses
    /// sales.payments.revert.
    /// </summary>
    private static void MapPayments(IEndpointRouteBuilder endpoints)
    {
        // Synchronous handler; whatever Mode returns is serialized directly as the response body.
        endpoints.MapGet("/payments/mode", (SalesPaymentService payments) => payments.Mode())
            .RequirePermission("sales.orders.view");

        endpoints.MapGet("/documents/{id:guid}/payments",
                async (Guid id, SalesPaymentService payments, CancellationToken ct) =>
                    await payments.DocumentAsync(id, ct))
            .RequirePermission("sales.orders.view");
        // Registers a single payment against one document and returns its new id in a
        // CreatedResponse.
        endpoints.MapPost("/documents/{id:guid}/payments",
                async (Guid id, RegisterPaymentRequest request, SalesPaymentService payments, CancellationToken ct) =>
                    Results.Ok(new CreatedResponse(await payments.RegisterAsync(id, request, ct))))
            .WithValidation<RegisterPaymentRequest>()
            .RequirePermission("sales.payments.register");

        // Batch form with no id in the route; the targets come from the request body, and the
        // service result is returned as the body instead of a CreatedResponse.
        endpoints.MapPost("/documents/payments",
                async (RegisterPaymentsRequest request, SalesPaymentService payments, CancellationToken ct) =>
                    await payments.RegisterManyAsync(request, ct))
            .WithValidation<RegisterPaymentsRequest>()
            .RequirePermission("sales.payments.register");

        // Reverting a payment deletes it through this route and answers 204 with no body.
        endpoints.MapDelete("/payments/{id:guid}", async (Guid id, SalesPaymentService payments, CancellationToken ct) =>
            {
                await payments.RevertAsync(id, ct);
                return Results.NoContent();
            })
            .RequirePermission("sales.payments.revert");

        endpoints.MapGet("/orders/{id:guid}/payments", async (Guid id, SalesPaymentService payments, CancellationToken ct) =>
                await payments.OrderAsync(id, ct))
            .RequirePermission("sales.orders.view");

        // Order payments are a separate flow from document payments: they are received here and
        // later refunded or turned into an advance via the /order-payments routes.
        endpoints.MapPost("/orders/{id:guid}/payments",
                async (Guid id, ReceiveSalesOrderPaymentRequest request, SalesPaymentService payments, CancellationToken ct) =>
                    Results.Ok(new CreatedResponse(await payments.ReceiveOrderAsync(id, request, ct))))
            .WithValidation<ReceiveSalesOrderPaymentRequest>()
            .RequirePermission("sales.payments.register");

        endpoints.MapPost("/order-payments/{id:guid}/refund",
                async (Guid id, RefundSalesOrderPaymentRequest request, SalesPaymentService payments, CancellationToken ct) =>
                {
                    await payments.RefundOrderAsync(id, request, ct);
                    return Results.NoContent();
                })
            .WithValidation<RefundSalesOrderPaymentRequest>()
            .RequirePermission("sales.payments.revert");

        // The GET returns a preview for an order payment, and the POST below issues the advance
        // for the same payment id.
        endpoints.MapGet("/order-payments/{id:guid}/advance",
                async (Guid id, SalesPaymentService payments, CancellationToken ct) =>
                    await payments.AdvancePreviewAsync(id, ct))
            .RequirePermission("sales.payments.register");
        // Two permission requirements are chained, the payment one and the document-issuing one.
        endpoints.MapPost("/order-payments/{id:guid}/advance",
                async (Guid id, IssueSalesAdvanceRequest request, SalesPaymentService payments, CancellationToken ct) =>
                    await payments.IssueAdvanceAsync(id, request, ct))
            .RequirePermission("sales.payments.register")
            .RequirePermission("sales.documents.issue");
    }

    /// <summary>
    /// Public customer routes, all prefixed by the /portal group. Handlers that read the account id
    /// take it from the authenticated ClaimsPrincipal, never from the request.
    /// </summary>
    public void MapPublicEndpoints(IEndpointRouteBuilder endpoints)
    {
        var portal = endpoints.MapGroup("/portal");

        portal.MapPost("/login-link",
                async (LoginLinkRequest request, PortalService service, CancellationToken ct) =>
                {
                    await service.RequestLinkAsync(request, ct);
                    // Answers 202 once RequestLinkAsync completes, with no body describing the
                    // outcome.
                    return Results.Accepted();
                })
            .WithValidation<LoginLinkRequest>()
            .RequireCaptcha()
            .WithStrictRateLimit();

        // Like /login and the /setup steps, this route is marked WithoutTransaction and rate
        // limited strictly.
        portal.MapPost("/login/verify", async (PortalVerifyRequest request, PortalAuthService auth, CancellationToken ct) =>
                await auth.VerifyAsync(request, ct))
            .WithStrictRateLimit()
            .WithoutTransaction();

        // The null-forgiving operator and .Value rely on RequireCustomer having produced a
        // principal with an account id. If AccountId returned null, .Value would throw
        // InvalidOperationException.
        portal.MapGet("/me", async (System.Security.Claims.ClaimsPrincipal user, PortalService service, CancellationToken ct) =>
                await service.ProfileAsync(CustomerAuthentication.AccountId(user)!.Value, ct))
            .RequireCustomer();

        portal.MapGet("/documents", async (System.Security.Claims.ClaimsPrincipal user, PortalService service, CancellationToken ct) =>
                await service.DocumentsAsync(CustomerAuthentication.AccountId(user)!.Value, ct))
            .RequireCustomer();

        // Session sign-in goes through PortalService and is rate limited but, unlike /login, has
        // no captcha requirement.
        portal.MapPost("/session", async (PortalSessionRequest request, PortalService service, CancellationToken ct) =>
                await service.SignInAsync(request, ct))
            .WithStrictRateLimit();

        portal.MapPost("/login", async (PortalLoginRequest request, PortalAuthService auth, CancellationToken ct) =>
                await auth.LoginAsync(request, ct))
            .RequireCaptcha()
            .WithStrictRateLimit()
            .WithoutTransaction();

        portal.MapPost("/setup/start", async (PortalSetupStartRequest request, PortalAuthService auth, CancellationToken ct) =>
                await auth.SetupStartAsync(request, ct))
            .WithStrictRateLimit()
            .WithoutTransaction();

        portal.MapPost("/setup/sms", async (PortalSetupSmsRequest request, PortalAuthService auth, CancellationToken ct) =>
                await auth.SetupSmsAsync(request, ct))
            .WithStrictRateLimit()
            .WithoutTransaction();

        portal.MapPost("/setup", async (PortalSetupRequest request, PortalAuthService auth, CancellationToken ct) =>
                await auth.SetupCompleteAsync(request, ct))
            .WithStrictRateLimit()
            .WithoutTransaction();

        // Refresh and logout-all act only on the account id of the current principal, so a
        // customer can affect only their own sessions.
        portal.MapPost("/refresh", async (System.Security.Claims.ClaimsPrincipal user, PortalAuthService auth, CancellationToken ct) =>
                await auth.RefreshAsync(CustomerAuthentication.AccountId(user)!.Value, ct))
            .RequireCustomer();

        portal.MapPost("/logout-all", async (System.Security.Claims.ClaimsPrincipal user, PortalAuthService auth, CancellationToken ct) =>
            {
                await auth.SignOutEverywhereAsync(CustomerAuthentication.AccountId(user)!.Value, ct);
                return Results.NoContent();
            })
            .RequireCustomer();

        // The lang query value is optional. The null-forgiving operator does not supply a value,
        // so RenderAsync receives null when none is given.
        portal.MapGet("/documents/{id:guid}/pdf",
                async (Guid id, string? lang, System.Security.Claims.ClaimsPrincipal user, PortalService service,
                    IPrintRenderer prints, CancellationToken ct) =>
            {
                // Runs before any print is chosen or rendered. Its result is discarded, so it can
                // affect the response only by throwing.
                await service.OwnDocumentAsync(CustomerAuthentication.AccountId(user)!.Value, id, ct);
                // The print layout code is chosen per document id, then passed to the renderer
                // together with the same id.
                var printCode = await SalesDocumentPrint.ChooseAsync(prints, id, ct);
                var file = await prints.RenderAsync(printCode, id, lang!, ct);
                // Content, content type and download file name all come from the renderer's
                // result.
                return Results.File(file.Content, file.ContentType, file.FileName);
            })
            .RequireCustomer();
    }
}
