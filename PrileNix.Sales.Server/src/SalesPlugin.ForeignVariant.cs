/*
 * Wires the sales module into the host. ConfigureServices registers the application services,
 * mostly per request, and maps each public sales contract onto the same scoped instance as its
 * concrete service; the two price providers are single shared objects. ConfigureModule then maps
 * the HTTP endpoints, and each handler receives its services from the container as parameters.
 * Most handlers just forward to one service call, attach a permission list or anonymous access,
 * and sometimes a named rate limit. The static helpers Dt and Ds read SalesDbContext directly to
 * build the document-type list and the full document list.
 */
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts;
using PrileNix.Contracts.Documents;
using PrileNix.Inventory.Contracts;
using PrileNix.Contracts.Modules;
using PrileNix.Contracts.Permissions;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Stats;
using PrileNix.Sales.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Server;

/// <summary>
/// Ventas como plugin. A diferencia de Catalog, aquí SÍ hay lógica (calcula totales y paridad).
/// El tipado lo SOLICITAN su compositor (pedidos/facturas) y su interfaz (SalesCalculation);
/// sales solo provee. La pointer key del composite es su propio prefijo SalesDocument:.
/// </summary>
public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// Called with the service collection before any route can run. Every endpoint handler in
    /// ConfigureModule that names a service type here depends on this registration, because the
    /// type is resolved from the container when a request arrives.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, PluginContext context)
    {
        // Scans this assembly for FluentValidation validators and registers every one it finds, so
        // new validators in the project are picked up without an extra line here.
        services.AddValidatorsFromAssemblyContaining<SalesPlugin>();
        // Scoped, so each request gets its own SalesCalculation. This is the instance the
        // calculation-defaults route receives.
        services.AddScoped<SalesCalculation>();

        // Flags de capacidades (ADR-014) de major 3 — base común para tiques/pedidos/facturas.
        services.AddSingleton<DocumentFlagRegistry>();

        // DescriptorTable de enums para los formularios genéricos (grilla 20/50).
        services.AddSingleton<IFormDescriptor, SalesFormDescriptors>();

        // The application services below are scoped. Any state they hold lives for one HTTP
        // request and is not shared between concurrent requests.
        services.AddScoped<PartyReader>();
        services.AddScoped<SalesBudgetService>();
        services.AddScoped<SalesLineRules>();
        services.AddScoped<OrderShippingService>();
        // SalesOrderService handles creation, update, issue, reopen and the reservation routes
        // further down, so all of those share one instance within a request.
        services.AddScoped<SalesOrderService>();
        services.AddScoped<DocumentDraftService>();
        // Registered as a concrete type first, so the ISalesDocumentReader mapping below can
        // return this same scoped object instead of building a second one.
        services.AddScoped<SalesDocumentReader>();

        // Facturas anticipo (v0.7.15). SalesAdvanceInvoices es el provider público;
        // DocumentPoints comparte su emisor. Tests: V-* / SalesInvariant*.
        services.AddScoped<SalesAdvanceInvoices>();
        // DocumentPoints is also exposed through IDocumentPoints below. Resolving either the
        // concrete type or the contract in one request yields one shared instance.
        services.AddScoped<DocumentPoints>();
        // The factory asks the container for the concrete SalesAdvanceInvoices. A consumer of
        // IAdvanceInvoices and a consumer of SalesAdvanceInvoices in the same scope therefore see
        // one object and one set of in-memory state.
        services.AddScoped<PrileNix.Sales.Contracts.IAdvanceInvoices>(sp =>
            sp.GetRequiredService<SalesAdvanceInvoices>());
        // Same aliasing as above: ISalesOrderShipping and the shipping routes'
        // OrderShippingService parameter resolve to the same per-request object.
        services.AddScoped<PrileNix.Sales.Contracts.ISalesOrderShipping>(sp =>
            sp.GetRequiredService<OrderShippingService>());
        // Other modules that read sales documents through ISalesDocumentReader get the same
        // instance the GET document route uses.
        services.AddScoped<PrileNix.Sales.Contracts.ISalesDocumentReader>(sp =>
            sp.GetRequiredService<SalesDocumentReader>());
        // Aliases IDocumentPoints to the scoped DocumentPoints registered above.
        services.AddScoped<PrileNix.Sales.Contracts.IDocumentPoints>(sp =>
            sp.GetRequiredService<DocumentPoints>());

        // Portal cliente (v0.7.16).
        services.AddScoped<PortalService>();
        // PortalAuthService is registered only under its concrete type. The SMS, PIN, setup and
        // session routes ask for it directly and no contract exposes it.
        services.AddScoped<PortalAuthService>();
        // The public ICustomerPortal contract is backed by the same per-request PortalService that
        // the portal routes receive.
        services.AddScoped<PrileNix.Sales.Contracts.ICustomerPortal>(sp =>
            sp.GetRequiredService<PortalService>());

        // Primera configuración (v0.8.3).
        services.AddScoped<FirstSetupService>();

        // ADR-033: SalesPrice (contrato) publica el motor único de precios desde
        // A4 — las devoluciones y futuros consumidores valoran con los mismos
        // precios que POS/Facturar. Singleton igual que el resto de providers.
        services.AddSingleton<PrileNix.Sales.Contracts.ISalesPrice>(
            new PrileNix.Sales.Server.Application.SalesPrice());
        // Both price providers are built once with new at registration time and handed to the
        // container as ready instances. Every request and every consumer shares them for the life
        // of the application. Because the container does not construct them, they receive nothing
        // through constructor injection.
        services.AddSingleton<PrileNix.Sales.Contracts.ICustomerPrices>(
            new PrileNix.Sales.Server.Application.CustomerPrices());
    }

    /// <summary>
    /// Registers every route of the module through module.AddRoute. Each lambda receives a route
    /// builder, maps one endpoint, and chains its name, tags, permission requirement or anonymous
    /// access, and optional rate-limit policy.
    /// </summary>
    public void ConfigureModule(ModuleDescriptor module)
    {
        // Anonymous read of the first-setup status, so a client can check it before any user
        // exists to log in.
        module.AddRoute(r => r.MapGet("/api/v1/first-setup", async (FirstSetupService svc, CancellationToken ct)
            => await svc.GetStatusAsync(ct))
            .WithTags("Setup")
            .WithName("FirstSetupStatus")
            .AllowAnonymous());

        // Applying the first setup is also anonymous. The "setup" rate-limit policy is the only
        // guard shown here on this write route.
        module.AddRoute(r => r.MapPost("/api/v1/first-setup", async (FirstSetupRequest request, FirstSetupService svc, CancellationToken ct)
            => await svc.ApplyAsync(request, ct))
            .WithTags("Setup")
            .WithName("ApplyFirstSetup")
            .AllowAnonymous()
            .RateLimit("setup"));

        // v0.8.0: precios bulk para serverless (una consulta por tanda, no N).
        module.AddRoute(r => r.MapPost("/api/v1/sales/prices", async (
            SalesPricesRequest request,
            PrileNix.Sales.Contracts.ICustomerPrices prices,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // Validated returns null when the request breaks its own limits, and the handler then
            // throws. The message names MaxItems so the caller learns the batch ceiling. Nothing
            // is priced when this throws.
            var validated = request.Validated()
                ?? throw new ArgumentException("Pide hasta " + PrileNix.Sales.Contracts.SalesPricesRequest.MaxItems + " productos por consulta.");
            // The time is read once from the injected TimeProvider, so every product in the batch
            // is priced against the same instant. A test can supply its own clock here.
            var now = clock.GetUtcNow();
            // One call prices the whole validated batch rather than one call per product.
            var outs = await prices.ResolveBatchAsync(validated, now, ct);
            // Maps each result to the response DTO. Source is sent both as the value and as its
            // ToString text. A null Sources list becomes an empty list, so the response always
            // carries a list, possibly empty.
            return outs.Select(p => new SalesPriceDto(
                p.ProductId, p.Price, p.Source, p.Source.ToString(), p.PriceListId, p.PriceListName, p.PriceListCurrency,
                (p.Sources ?? new()).Select(s => new SalesPriceSourcesDto(s.ProductId, s.Base, s.MarginPercent, s.ListOverride)).ToList(),
                p.NearestExpiry, p.ValidUntil)).ToList();
        }).WithName("SalesPrices")
          .WithTags("Sales")
          .RequirePermission(Perms.InvoicesSale, Perms.OrdersSale, Perms.PosSale));

        // Work items (v0.3.0) — series con preselección y contadores.
        module.AddRoute(r => r.MapGet("/api/v1/sales/document-types", async (SalesDbContext db, CancellationToken ct) =>
            await Dt(db, ct)
        ).WithName("SalesDocumentTypes").WithTags("Settings", "Sales").RequirePermission(Perms.SettingsSales));

        // Reads one document by id through SalesDocumentReader and returns whatever the reader
        // produces, unwrapped.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}", async (Guid id, SalesDocumentReader svc, CancellationToken ct)
            => await svc.GetAsync(id, ct)
        ).WithName("GetSalesDocument").WithTags("Sales").RequirePermission(Perms.InvoicesRead, Perms.OrdersRead, Perms.PosRead));

        // Edición v0.6.15.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/editability", async (Guid id, SalesDocumentEditing svc, CancellationToken ct)
            => await svc.GetEditabilityAsync(id, ct)
        ).WithName("DocumentEditability").WithTags("Sales").RequirePermission(Perms.OrdersEdit, Perms.OrdersRead, Perms.InvoicesRead));

        // UpdateAsync returning null is turned into 404. Any non-null result is wrapped with
        // Envelope.Ok. The permission list includes the DocumentResetToQuote capability next to
        // the edit and write permissions.
        module.AddRoute(r => r.MapPatch("/api/v1/sales/documents/{id:guid}", async (Guid id, UpdateSalesDocumentRequest request, SalesDocumentEditing svc, CancellationToken ct)
            => await svc.UpdateAsync(id, request, ct) is { } ok ? Envelope.Ok(ok) : Results.NotFound()
        ).WithName("UpdateSalesDocument").WithTags("Sales").RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite, SalesPolicyCapabilities.DocumentResetToQuote));

        // PATCH de notas invisible: notas independientes del estado (v0.7.7).
        module.AddRoute(r => r.MapPatch("/api/v1/sales/documents/{id:guid}/notes", async (Guid id, UpdateSalesDocumentNotesRequest request, SalesDocumentEditing svc, CancellationToken ct)
            => await svc.UpdateNotesOnlyAsync(id, request, ct) is { } ok ? Envelope.Ok(ok) : Results.NotFound()
        ).WithName("UpdateSalesDocumentNotesOnly").WithTags("Sales").RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite));

        // Borrado universal del módulo Sales. El permiso de borrado se calcula
        // en el core con los flags del documento (hijo procesado → orders:edit,
        // lo demás → {orders,invoices,pos}:delete); aquí verifica además el
        // permiso concreto del documento y delega la acción.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/delete-preview", async (Guid id, System.Security.Claims.ClaimsPrincipal user, SalesDocumentCancelling svc, CancellationToken ct)
            => await svc.DeletePreviewAsync(id, user, ct)
        ).WithName("SalesDocumentDeletePreview").WithTags("Sales").RequirePermission(
            PrileNix.Contracts.Permissions.Perms.OrdersReset, PrileNix.Contracts.Permissions.Perms.OrdersRead,
            PrileNix.Contracts.Permissions.Perms.PosReset, PrileNix.Contracts.Permissions.Perms.PosRead,
            PrileNix.Contracts.Permissions.Perms.InvoicesReset, PrileNix.Contracts.Permissions.Perms.InvoicesRead));

        // Same shape as the preview route. The ClaimsPrincipal goes to SalesDocumentCancelling
        // together with the DeleteRequest, so the service can apply the per-document permission
        // check described above.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/delete", async (Guid id, DeleteRequest request, System.Security.Claims.ClaimsPrincipal user, SalesDocumentCancelling svc, CancellationToken ct)
            => await svc.DeleteAsync(id, request, user, ct)
        ).WithName("SalesDocumentDelete").WithTags("Sales").RequirePermission(
            PrileNix.Contracts.Permissions.Perms.OrdersReset, PrileNix.Contracts.Permissions.Perms.OrdersRead,
            PrileNix.Contracts.Permissions.Perms.PosReset, PrileNix.Contracts.Permissions.Perms.PosRead,
            PrileNix.Contracts.Permissions.Perms.InvoicesReset, PrileNix.Contracts.Permissions.Perms.InvoicesRead));

        // Timeline unificado (v0.7.6): crear + cambiar estado siempre registran
        // en el post-it. Solo feature flag + visibilidad — NO se exige el
        // permiso posit:write (la escritura es parte del comando principal);
        // el POST /api/v1/posits sigue exigiéndolo.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/history", async (Guid id, SalesDocumentEditing svc, CancellationToken ct)
            => await svc.GetHistoryAsync(id, ct)
        ).WithName("SalesDocumentHistory").WithTags("Sales").RequirePermission(Perms.OrdersRead, Perms.InvoicesRead));

        // Abonos e intercambios (emisión v0.7.21).
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/correction", async (
            Guid id,
            SalesCorrectionService svc,
            CancellationToken ct) =>
            await svc.GetAsync(id, ct))
            .WithName("SalesDocumentCorrection").WithTags("Sales")
            .RequirePermission(Perms.OrdersRead, Perms.InvoicesRead));

        // Emits a correction for the document id. It returns the service result directly and needs
        // edit or write permissions, while the GET above needs only read permissions.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/correction", async (
            Guid id,
            CorrectionRequest request,
            SalesCorrectionService svc,
            CancellationToken ct) =>
            await svc.EmitAsync(id, request, ct))
            .WithName("EmitSalesCorrection").WithTags("Sales")
            .RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite));

        // Carga documental masiva (v0.7.23). Emisión directa (sin borrador).
        module.AddRoute(r => r.MapPost("/api/v1/sales/external-documents", async (
            ExternalDocumentRequest request,
            ExternalDocumentService svc,
            CancellationToken ct) =>
            await svc.EmitAsync(request, ct))
            .WithName("SalesExternalLoad").WithTags("Sales")
            .RequirePermission(Perms.ExternalLoad));

        // Flags declarativos del backend: Platform.vue los lee en vez de
        // enumerar series/tipos (framework de formularios REST).
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/flags", (DocumentFlagRegistry registry) =>
            (IReadOnlyList<SalesDocumentFlagDto>)registry.Descriptors
        ).WithName("SalesDocumentFlags").WithTags("Settings", "Sales")
         .RequirePermission(Perms.SettingsSales, Perms.OrdersSale, Perms.InvoicesSale, Perms.PosSale));

        // Defaults de cálculo (ITBIS/precios); la fuente de verdad sigue siendo
        // Nucleo.Api /settings/calculation.
        module.AddRoute(r => r.MapGet("/api/v1/sales/calculation/defaults", async (SalesCalculation calculation, CancellationToken ct)
            => await calculation.GetDefaultsAsync(ct)
        ).WithName("SalesCalculationDefaults").WithTags("Settings", "Sales")
         .RequirePermission(Perms.SettingsSales, Perms.OrdersSale, Perms.InvoicesSale, Perms.PosSale));

        // POS rápido (v0.2.6): crear + confirmar + emitir en un paso, usando los
        // mismos guardas de reserva y límites de las pantallas estándar.
        module.AddRoute(r => r.MapPost("/api/v1/sales/direct", async (DirectSaleRequest request, DirectSaleService svc, SalesLineRules rules, CancellationToken ct) =>
        {
            // Validate runs before the sale is created, and its result is not used. Any exception
            // it throws ends the request before CreateAsync is reached, so no document or stock
            // effect is produced for rejected lines.
            rules.Validate(request.Lines);
            // Only reached when the line rules pass. The created sale is wrapped with Envelope.Ok.
            return Envelope.Ok(await svc.CreateAsync(request, ct));
        }).WithName("SalesDirectSale").WithTags("Sales")
         .RequirePermission(Perms.PosOpen, Perms.OrdersCreate, Perms.OrdersEdit, Perms.OrdersConfirm,
           Perms.OrdersIssue, Perms.InvoicesSale, Perms.PosSale)
         // PosOpen lo conceden el rol admin Y el rol cajero; sin cota un cliente
         // pondría un bucle para vaciar stock y grabar cientos de tickets/factura.
         .RateLimit("checkout"));

        // Pagos y métodos (v0.7.19 — capa paralela al plugin cerrado Payment).
        module.AddRoute(r => r.MapGet("/api/v1/sales/payment-mode", (SalesPaymentService svc) =>
            svc.GetMode()
        ).WithName("SalesPaymentMode").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsRead, Perms.SettingsRead, Perms.PosSale, Perms.OrdersRead, Perms.InvoicesRead));

        // Returns the payment view for any sales document id as the service produces it,
        // unwrapped.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/payments", async (Guid id, SalesPaymentService svc, CancellationToken ct)
            => await svc.GetDocumentAsync(id, ct)
        ).WithName("SalesDocumentPayments").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsRead, Perms.PosRead, Perms.OrdersRead, Perms.InvoicesRead));

        // Registers one payment against the document in the path. Unlike the batch route below,
        // the result is wrapped with Envelope.Ok.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/payments", async (Guid id, RegisterPaymentRequest request, SalesPaymentService svc, CancellationToken ct)
            => Envelope.Ok(await svc.RegisterAsync(id, request, ct))
        ).WithName("RegisterSalesPayment").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.PosSale, Perms.OrdersEdit, Perms.InvoicesWrite));

        // The batch variant takes the document references inside the request body. It returns
        // RegisterManyAsync's result as is, without an envelope.
        module.AddRoute(r => r.MapPost("/api/v1/sales/payments/register", async (RegisterPaymentsRequest request, SalesPaymentService svc, CancellationToken ct)
            => await svc.RegisterManyAsync(request, ct)
        ).WithName("RegisterSalesPayments").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.PosSale));

        // Reversal is addressed by payment id, not document id. The handler awaits ReverseAsync
        // and answers with an empty Envelope.Ok.
        module.AddRoute(r => r.MapDelete("/api/v1/sales/payments/{paymentId:guid}", async (Guid paymentId, SalesPaymentService svc, CancellationToken ct)
            => { await svc.ReverseAsync(paymentId, ct); return Envelope.Ok(); }
        ).WithName("ReverseSalesPayment").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsReverse, Perms.PosReset, Perms.OrdersEdit, Perms.InvoicesWrite));

        // Order-level payment view. Its permission list holds only order permissions, with no
        // invoice or POS ones.
        module.AddRoute(r => r.MapGet("/api/v1/sales/orders/{id:guid}/payments", async (Guid id, SalesPaymentService svc, CancellationToken ct)
            => await svc.GetSalesOrderAsync(id, ct)
        ).WithName("SalesOrderPayments").WithTags("Payments", "Sales").RequirePermission(Perms.OrdersRead, Perms.OrdersEdit, Perms.OrdersConfirm));

        // Receiving and refunding a sales-order payment share one permission list: charge, order
        // edit and order confirm.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/receive", async (Guid id, ReceiveSalesOrderPaymentRequest request, SalesPaymentService svc, CancellationToken ct)
            => Envelope.Ok(await svc.ReceiveSalesPaymentAsync(id, request, ct))
        ).WithName("ReceiveSalesOrderPayment").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.OrdersEdit, Perms.OrdersConfirm));

        // Refund counterpart of the receive route. It has the same envelope wrapping and the same
        // permissions.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/refund", async (Guid id, RefundSalesOrderPaymentRequest request, SalesPaymentService svc, CancellationToken ct)
            => Envelope.Ok(await svc.RefundSalesPaymentAsync(id, request, ct))
        ).WithName("RefundSalesOrderPayment").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.OrdersEdit, Perms.OrdersConfirm));

        // Preview of an advance invoice. Its permission list also includes the three read
        // permissions, which the issuing route below does not list.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/advance", async (Guid id, SalesPaymentService svc, CancellationToken ct)
            => await svc.PreviewAdvanceAsync(id, ct)
        ).WithName("SalesDocumentAdvancePreview").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.PosSale, Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosRead, Perms.OrdersRead, Perms.InvoicesRead));

        // Issues the advance invoice for the document and returns the service result without an
        // envelope.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/advance", async (Guid id, IssueSalesAdvanceRequest request, SalesPaymentService svc, CancellationToken ct)
            => await svc.IssueAdvanceAsync(id, request, ct)
        ).WithName("IssueSalesAdvanceInvoice").WithTags("Payments", "Sales")
         .RequirePermission(Perms.PaymentsCharge, Perms.PosSale, Perms.OrdersEdit, Perms.InvoicesWrite));

        // Portal cliente (v0.7.16). Invitar/sacar es acto de back office;
        // el envío de post-its externos reusa orders:edit/invoices:write (flujo 53).
        web(module, "/portal-accounts", "Portal", async (Guid id, PortalService svc, CancellationToken ct)
            => (IReadOnlyList<PortalAccountDto>)await svc.MyAccountsAsync(id, ct))
            .WithName("CustomerPortalAccounts").RequirePermission(Perms.CustomersRead);

        // Invitations share the "portal-login" rate-limit policy with the anonymous portal sign-in
        // routes, so invite bursts and login attempts count against the same named policy.
        web(module, "/portal-accounts/invite", "Portal", async (Guid id, InvitePortalRequest request, PortalService svc, CancellationToken ct)
            => Results.Ok(Envelope.Ok(await svc.InviteAsync(id, request, ct))))
            .WithName("InviteCustomerPortal").RequirePermission(Perms.CustomersWrite).RateLimit("portal-login");

        // Caducidad configurable (v0.7.20): etiqueta humana o DateTimeOffset explícito.
        web(module, "/portal-accounts/set", "Portal", async (Guid id, SetPortalAccountRequest request, PortalService svc, CancellationToken ct)
            => Results.Ok(Envelope.Ok(new SetPortalAccountResponse(await svc.SetAccountAsync(id, request, ct)))))
            .WithName("SetCustomerPortalAccount").RequirePermission(Perms.CustomersWrite).RateLimit("portal-login");

        // Carga masiva por emails (v0.7.25): texto o CSV → un acceso o invitación por línea.
        module.AddRoute(r => r.MapPost("/api/v1/sales/portal-accounts/invite-batch", async (InviteCustomerRequest request, PortalAuthService svc, CancellationToken ct) =>
            Results.Ok(Envelope.Ok(new InviteCustomerResponse(await svc.InviteManyFromTextAsync(request, ct)))))
            .WithName("InviteCustomerAccounts").WithTags("Portal", "Sales")
            .RequirePermission(Perms.CustomersWrite).RateLimit("portal-login"));

        // Alta manual: emite un acceso y un QR de portal para el cliente.
        module.AddRoute(r => r.MapPost("/api/v1/sales/portal-accounts/customer/{id:guid}/create", async (Guid id, PortalAuthService svc, ICurrentUser user, CancellationToken ct) =>
        {
            // The account is created on behalf of the current back-office user, whose Id is passed
            // so the service knows who issued the access.
            var invite = await svc.CreateManualAccountAsync(id, user.Id, ct);
            // A null invite ends the request with ArgumentNullException rather than a 404. The
            // response below then never has to handle a missing invite.
            ArgumentNullException.ThrowIfNull(invite);
            // The response repeats the account, the access URL and the QR from the invite, and
            // adds a fixed Spanish confirmation message.
            return Results.Ok(Envelope.Ok(new PortalAccountCreateResultDto(
                invite.Account, invite.Url, invite.Qr,
                "Acceso creado y vinculado a la pasta del cliente; el QR sirve para primera entrada.")));
        }).WithName("CreateManualPortalAccount").WithTags("Portal", "Sales")
          .RequirePermission(Perms.CustomersWrite).RateLimit("portal-login"));

        // Revocar: cierra todas las sesiones vivas (v0.7.17) — "saco a este
        // cliente del portal", no "borro su cuenta" (portales 1:N).
        web(module, "/portal-accounts/revoke", "Portal", async (Guid id, PortalService svc, CancellationToken ct)
            => Results.Ok(Envelope.Ok(new RevokePortalResponse(await svc.RevokeSessionsAsync(id, ct)))))
            .WithName("RevokeCustomerPortal").RequirePermission(Perms.CustomersWrite);

        // Login por email (v0.7.17): el cliente introduce su correo y se le
        // envía el enlace — ya no comunica USR- por teléfono/WhatsApp. Público;
        // anti-enumeración intacta (misma respuesta exista o no el correo).
        module.AddRoute(r => r.MapPost("/api/v1/portal/login-link", async (LoginLinkRequest request, PortalService svc, CancellationToken ct) =>
            Results.Ok(Envelope.Ok(new LoginLinkResponse(await svc.RequestLoginLinkByEmailAsync(request)))))
            .WithName("PortalLoginLink").WithTags("Portal", "Auth")
            .AllowAnonymous().RateLimit("portal-login"));

        // Anonymous session creation from a bare username. It is throttled only by the shared
        // "portal-login" policy.
        web(module, "/portal/session", "Portal", async (PortalSessionRequest request, PortalService svc, CancellationToken ct)
            => await svc.CreateSessionFromUsernameAsync(request.Username, ct)).WithName("CreatePortalSession").AllowAnonymous().RateLimit("portal-login");

        // Auth SMS/PIN del portal (v0.7.24). El código SMS entra por POST (no por
        // query): nunca en logs de acceso. El PIN del día llega en la respuesta
        // (ley: el operario lo lee por teléfono y lo escribe).
        module.AddRoute(r => r.MapPost("/api/v1/portal/login", async (PortalLoginRequest request, PortalAuthService svc, CancellationToken ct)
            => await svc.RequestLoginAsync(request, ct))
            .WithName("RequestPortalSms").AllowAnonymous().RateLimit("portal-login"));

        // Second step of the SMS login: the request carries the code in the body. Like every route
        // in this block it is anonymous and limited by "portal-login".
        module.AddRoute(r => r.MapPost("/api/v1/portal/session/verify", async (PortalVerifyRequest request, PortalAuthService svc, CancellationToken ct)
            => await svc.VerifyAsync(request, ct))
            .WithName("VerifyPortalSms").AllowAnonymous().RateLimit("portal-login"));

        // Portal setup is split across three anonymous routes: start, verify-sms and complete.
        // Each forwards its own request type to PortalAuthService.
        module.AddRoute(r => r.MapPost("/api/v1/portal/setup/start", async (PortalSetupStartRequest request, PortalAuthService svc, CancellationToken ct)
            => await svc.StartSetupAsync(request, ct))
            .WithName("StartPortalSetup").AllowAnonymous().RateLimit("portal-login"));

        // Verifies the SMS code of a setup started through the route above.
        module.AddRoute(r => r.MapPost("/api/v1/portal/setup/verify-sms", async (PortalSetupSmsRequest request, PortalAuthService svc, CancellationToken ct)
            => await svc.VerifySetupSmsAsync(request, ct))
            .WithName("VerifyPortalSetupSms").AllowAnonymous().RateLimit("portal-login"));

        // Final setup step. It returns CompleteSetupAsync's result directly.
        module.AddRoute(r => r.MapPost("/api/v1/portal/setup/complete", async (PortalSetupRequest request, PortalAuthService svc, CancellationToken ct)
            => await svc.CompleteSetupAsync(request, ct))
            .WithName("CompletePortalSetup").AllowAnonymous().RateLimit("portal-login"));

        // From here on, portal routes require the PortalCustomer permission. The service reads the
        // caller's identity from the injected ClaimsPrincipal rather than from an id in the path.
        module.AddRoute(r => r.MapGet("/api/v1/portal/me", async (System.Security.Claims.ClaimsPrincipal user, PortalAuthService svc, CancellationToken ct)
            => await svc.CurrentSessionAsync(user, ct))
            .WithName("PortalSession")
            .RequirePermission(PrileNix.Contracts.Permissions.Perms.PortalCustomer));

        // Logout answers 204 No Content after LogoutAsync completes, with no envelope or body.
        module.AddRoute(r => r.MapPost("/api/v1/portal/logout", async (System.Security.Claims.ClaimsPrincipal user, PortalAuthService svc, CancellationToken ct)
            => { await svc.LogoutAsync(user, ct); return Results.NoContent(); })
            .WithName("PortalLogout")
            .RequirePermission(PrileNix.Contracts.Permissions.Perms.PortalCustomer));

        // Profile is resolved from the principal alone, so no customer id appears in the route.
        module.AddRoute(r => r.MapGet("/api/v1/portal/profile", async (System.Security.Claims.ClaimsPrincipal user, PortalService svc, CancellationToken ct)
            => await svc.ProfileAsync(user, ct))
            .WithName("PortalProfile")
            .RequirePermission(PrileNix.Contracts.Permissions.Perms.PortalCustomer));

        // Lists the documents visible to the signed-in portal customer, again keyed on the
        // principal.
        module.AddRoute(r => r.MapGet("/api/v1/portal/documents", async (System.Security.Claims.ClaimsPrincipal user, PortalService svc, CancellationToken ct)
            => await svc.DocumentsAsync(user, ct))
            .WithName("PortalDocuments").WithTags("Portal")
            .RequirePermission(PrileNix.Contracts.Permissions.Perms.PortalCustomer));

        // The format segment and the injected IPrintRenderer go to RenderPdfAsync. Null from the
        // service becomes 404; otherwise the bytes are returned as an application/pdf file.
        module.AddRoute(r => r.MapGet("/api/v1/portal/documents/{id:guid}/download/{format}", async (Guid id, string format, System.Security.Claims.ClaimsPrincipal user, PortalService svc, IPrintRenderer print, CancellationToken ct)
            => await svc.RenderPdfAsync(id, format, user, print, ct) is { } pdf
                ? Results.File(pdf, "application/pdf")
                : Results.NotFound())
            .WithName("PortalDownload")
            .RequirePermission(PrileNix.Contracts.Permissions.Perms.PortalCustomer));

        // ADR-022: listado de borradores y detalle de un borrador.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/drafts", async (DocumentDraftService svc, CancellationToken ct)
            => await svc.ListAsync(ct)
        ).WithName("SalesDocumentDrafts").WithTags("Sales")
         .RequirePermission(Perms.OrdersConfirm, Perms.InvoicesWrite, Perms.PosSale));

        // Detail of one draft by id. It uses the same permission list as the draft listing above.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/draft", async (Guid id, DocumentDraftService svc, CancellationToken ct)
            => await svc.GetAsync(id, ct)
        ).WithName("GetSalesDocumentDraft").WithTags("Sales")
         .RequirePermission(Perms.OrdersConfirm, Perms.InvoicesWrite, Perms.PosSale));

        // ADR-022: Venta directa en borrador (save-without-process, SP-008/SP-009).
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/draft", async (
            DirectSaleRequest request,
            DocumentDraftService svc,
            SalesLineRules rules,
            CancellationToken ct) =>
        {
            // As with the direct sale, the line rules run before the draft is saved, so a draft is
            // never created from lines that Validate rejects.
            rules.Validate(request.Lines);
            // Only reached after validation. CreateDraftAsync receives the same DirectSaleRequest
            // type as the direct-sale route.
            return Envelope.Ok(await svc.CreateDraftAsync(request, ct));
        }).WithName("CreateSalesDocumentDraft").WithTags("Sales")
         .RequirePermission(Perms.OrdersCreate, Perms.InvoicesSale, Perms.PosSale));

        // ADR-022: Autosave del borrador (patch de líneas/totales/cabecera).
        module.AddRoute(r => r.MapPatch("/api/v1/sales/documents/{id:guid}/draft", async (
            Guid id,
            DirectSaleRequest request,
            DocumentDraftService svc,
            SalesLineRules rules,
            CancellationToken ct) =>
        {
            // Every autosave revalidates the full line set before UpdateDraftAsync runs, not just
            // the changed lines.
            rules.Validate(request.Lines);
            // The draft id comes from the path and the whole line and header payload from the
            // body.
            return Envelope.Ok(await svc.UpdateDraftAsync(id, request, ct));
        }).WithName("UpdateSalesDocumentDraft").WithTags("Sales")
         .RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosSale));

        // ADR-022: Descarte de un borrador.
        module.AddRoute(r => r.MapDelete("/api/v1/sales/documents/{id:guid}/draft", async (Guid id, DocumentDraftService svc, CancellationToken ct)
            => { await svc.DiscardAsync(id, ct); return Envelope.Ok(); }
        ).WithName("DiscardSalesDocumentDraft").WithTags("Sales")
         .RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosSale));

        // ADR-022: Emisión de un borrador (runProcess transaccional).
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/draft/approve", async (
            Guid id,
            ApproveDraftRequest? request,
            DocumentDraftService svc,
            CancellationToken ct) =>
            Envelope.Ok(await svc.ApproveAsync(id, request ?? new ApproveDraftRequest(), ct))
        ).WithName("ApproveSalesDocumentDraft").WithTags("Sales")
         .RequirePermission(Perms.OrdersEdit, Perms.OrdersConfirm, Perms.InvoicesWrite, Perms.PosSale));

        // Totales de v0.4.7. La precedencia SQL la dirige el request mediante constantes del catálogo.
        module.AddRoute(r => r.MapPost("/api/v1/sales/stats", async (SalesStatsRequest request, SalesStatsService svc, CancellationToken ct) =>
            await svc.QueryAsync(request, ct)
        ).WithName("SalesStats").WithTags("Sales")
         .RequirePermission(Perms.OrdersRead, Perms.QuotesRead, Perms.InvoicesRead));

        // Ranking (v0.4.10): Native solo envía el tamaño y la ventana temporal.
        module.AddRoute(r => r.MapPost("/api/v1/sales/ranking", async (SalesRankingRequest request, SalesStatsService svc, CancellationToken ct) =>
            await svc.RankingAsync(request, ct)
        ).WithName("SalesRanking").WithTags("Sales")
         .RequirePermission(Perms.OrdersRead, Perms.QuotesRead, Perms.InvoicesRead));

        // Conteo vivo de sourceStatus (v0.7.13): grilla lateral sin cálculo local.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/order-statuses", async (string kind, Guid? customerId, SalesStatsService svc, CancellationToken ct) =>
        {
            // The comparison is exact and case-sensitive: "Order" passes, while "order" or
            // "Invoices" throws ArgumentException before any query runs.
            if (kind != "Quote" && kind != "Order" && kind != "Invoice") throw new ArgumentException("El filtro kind acepta exclusivamente Quote, Order o Invoice.");
            // A null customerId is passed through unchanged, and the service decides how to count
            // without a customer filter.
            return await svc.OrderStatusCountsAsync(kind, customerId, ct);
        }).WithName("SalesOrderStatuses").WithTags("Sales")
         .RequirePermission(Perms.OrdersRead, Perms.QuotesRead, Perms.InvoicesRead));

        // Lista maestra con líneas proyectadas (v0.5.26): un solo contrato.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents", async (SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
        await Ds(db, products, stock, ct)
        ).WithName("SalesDocumentsList").WithTags("Sales").RequirePermission(Perms.OrdersRead, Perms.QuotesRead, Perms.InvoicesRead));
        // Línea unitaria y cabecera comparten el resultado real de ejecución; un fallo queda en la respuesta.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}", async (Guid id, SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct) =>
            (await Ds(db, products, stock, ct, id)).FirstOrDefault()
        ).WithName("SalesDocumentsGet").WithTags("Sales").RequirePermission(Perms.OrdersRead, Perms.QuotesRead, Perms.InvoicesRead));

        // Defaults de reserva (v0.5.16): pantalla Reservar.
        module.AddRoute(r => r.MapGet("/api/v1/sales/orders/reservation-defaults", async (SalesOrderService svc, CancellationToken ct)
            => await svc.DefaultsAsync(ct)
        ).WithName("ReservationDefaults").WithTags("Sales").RequirePermission(Perms.OrdersRead));

        // Salidas/entregas mixtas (ADR-017, v0.6.5).
        module.AddRoute(r => r.MapGet("/api/v1/sales/orders/{id:guid}/shippable", async (Guid id, OrderShippingService svc, CancellationToken ct)
            => await svc.ShippableAsync(id, ct)
        ).WithName("OrderShippable").WithTags("Sales").RequirePermission(Perms.OrdersRead));
        // The ClaimsPrincipal is forwarded to ShipAsync along with the shipment request, and the
        // result is wrapped with Envelope.Ok.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/ship-delivery", async (Guid id, ShipSalesOrderRequest request, OrderShippingService svc, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct)
            => Envelope.Ok(await svc.ShipAsync(id, request, user, ct))
        ).WithName("OrderShipDelivery").WithTags("Sales").RequirePermission(Perms.OrdersConfirm, Perms.OrdersEdit));
        // A null result from CloseShortAsync yields 204 No Content here, not 404 as on the update
        // and reopen routes. A non-null result is cast to object? before it is wrapped.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/close-short", async (Guid id, CloseOrderShortRequest request, OrderShippingService svc, CancellationToken ct)
            => await svc.CloseShortAsync(id, request, ct) is { } sr ? Envelope.Ok((object?)sr) : Results.NoContent()
        ).WithName("OrderCloseShort").WithTags("Sales").RequirePermission(Perms.OrdersConfirm, Perms.OrdersEdit, Perms.OrdersIssue));
        // Lists the shortage reasons used when closing an order short.
        module.AddRoute(r => r.MapGet("/api/v1/sales/shortage-reasons", async (OrderShippingService svc, CancellationToken ct)
            => await svc.ListReasonsAsync(ct)
        ).WithName("ShortageReasonsList").WithTags("Sales").RequirePermission(Perms.OrdersRead, Perms.OrdersConfirm));
        // Saving a reason returns an empty Envelope.Ok. Unlike the list route above, this route
        // and the delete route below have no tags.
        module.AddRoute(r => r.MapPost("/api/v1/sales/shortage-reasons", async (SaveShortageReasonRequest request, OrderShippingService svc, CancellationToken ct)
            => { await svc.SaveReasonAsync(request, ct); return Envelope.Ok(); }
        ).WithName("ShortageReasonSave").RequirePermission(Perms.OrdersEdit, Perms.OrdersConfirm));
        // Reasons are addressed by the name segment in the path, not by an id. Deletion requires
        // only OrdersEdit.
        module.AddRoute(r => r.MapDelete("/api/v1/sales/shortage-reasons/{name}", async (string name, OrderShippingService svc, CancellationToken ct)
            => { await svc.DeleteReasonAsync(name, ct); return Envelope.Ok(); }
        ).WithName("ShortageReasonDelete").RequirePermission(Perms.OrdersEdit));

        // ADR-010 cerrado en v0.5.0: ConfirmSalesOrderRequest { reservations, reason }.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/issue", async (Guid id, IssueDocumentRequest request, SalesOrderService svc, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
            Envelope.Ok(await svc.IssueAsync(id, request, user, ct))
        ).WithName("IssueDocument").WithTags("Sales").RequirePermission(Perms.OrdersConfirm, Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosSale));
        // Reopen is guarded only by the DocumentResetToQuote capability. A null result from
        // ReopenAsync maps to 404.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/reopen", async (Guid id, ReopenOrderRequest request, SalesOrderService svc, CancellationToken ct) =>
            await svc.ReopenAsync(id, request, ct) is { } reopen ? Envelope.Ok(reopen) : Results.NotFound()
        ).WithName("ReopenOrder").WithTags("Sales").RequirePermission(SalesPolicyCapabilities.DocumentResetToQuote));

        // Borrado de pedidos: vista previa y ejecución con el permiso del usuario.
        module.AddRoute(r => r.MapGet("/api/v1/sales/orders/{id:guid}/delete-preview", async (Guid id, System.Security.Claims.ClaimsPrincipal user, SalesOrderDeleting svc, CancellationToken ct)
            => await svc.DeletePreviewAsync(id, user, ct)
        ).WithName("SalesOrderDeletePreview").WithTags("Sales").RequirePermission(Perms.OrdersReset, Perms.OrdersRead));
        // Order deletion takes the user principal, like the document delete route. Its permission
        // list holds only the order reset and read permissions.
        module.AddRoute(r => r.MapPost("/api/v1/sales/orders/{id:guid}/delete", async (Guid id, DeleteRequest request, System.Security.Claims.ClaimsPrincipal user, SalesOrderDeleting svc, CancellationToken ct)
            => await svc.DeleteAsync(id, request, user, ct)
        ).WithName("SalesOrderDelete").WithTags("Sales").RequirePermission(Perms.OrdersReset, Perms.OrdersRead));

        // ADR-011 / v0.5.1: guardar siempre + cancelable/confirmable como flags.
        // La escritura no consulta stock ni reserva; reservar queda para
        // /order-confirm y el borrador reducido sigue siendo un pedido real.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents", async (CreateSalesOrderRequest request, SalesOrderService svc, SalesLineRules rules, CancellationToken ct) =>
        {
            // Creation validates lines first. As the comment above says, the write itself neither
            // checks stock nor reserves.
            rules.Validate(request.Lines);
            // Reached only after Validate returns. The new document is wrapped with Envelope.Ok.
            return Envelope.Ok(await svc.CreateAsync(request, ct));
        }).WithName("CreateDocument").WithTags("orderSale").RequirePermission(Perms.OrdersCreate, Perms.InvoicesSale, Perms.PosSale));
        // Updates go through POST on the document id and reuse CreateSalesOrderRequest, so the
        // same line rules run as on creation.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}", async (Guid id, CreateSalesOrderRequest request, SalesOrderService svc, SalesLineRules rules, CancellationToken ct) =>
        {
            // Same validation-before-write order as creation: rejected lines never reach
            // UpdateAsync.
            rules.Validate(request.Lines);
            return Envelope.Ok(await svc.UpdateAsync(id, request, ct));
        }).WithName("UpdateDocument").WithTags("orderSale").RequirePermission(Perms.OrdersEdit, Perms.InvoicesWrite, SalesPolicyCapabilities.DocumentResetToQuote));
        // A null reservation maps to 404. A present one is wrapped with Envelope.Ok.
        module.AddRoute(r => r.MapGet("/api/v1/sales/documents/{id:guid}/reservations", async (Guid id, SalesOrderService svc, CancellationToken ct)
            // Sin reserva = profile null → Nucleo.Api acepta 404 del del puente.
            => await svc.ReservationAsync(id, ct) is { } reservation ? Envelope.Ok(reservation) : Results.NotFound()
        ).WithName("DocumentReservation").WithTags("Sales").RequirePermission(Perms.OrdersRead));
        // The reservation route is the only one here that injects IAuthorizationService, because
        // the extra check depends on a field of the request body.
        module.AddRoute(r => r.MapPost("/api/v1/sales/documents/{id:guid}/reservations", async (Guid id, ConfirmSalesOrderRequest request, SalesOrderService svc, System.Security.Claims.ClaimsPrincipal user, IAuthorizationService authz, CancellationToken ct) =>
        {
            // Override de stock = excepción: exige el permiso ESPECÍFICO además de
            // ordenes.reservar (la policy del frontend ventas.nopresupuestar no lo otorga).
            if (request.AllowNegativeStock == true && !(await authz.AuthorizeAsync(user, Perms.OrdersOverride)).Succeeded)
                throw new PrileNix.Contracts.Errors.DomainException("No tienes permiso para vender sin stock.", "Forbidden404");
            // Reached either when AllowNegativeStock is null or false, or when the override
            // permission succeeded. The reservation is therefore never attempted without the
            // override permission if the request asks for negative stock. The result is returned
            // without an envelope.
            return await svc.ReserveAsync(id, request, ct);
        }).WithName("ReserveDocument").RequirePermission(Perms.OrdersConfirm, Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosSale));
        // PATCH extends an existing reservation and returns ExtendReservationAsync's result
        // directly.
        module.AddRoute(r => r.MapPatch("/api/v1/sales/documents/{id:guid}/reservations", async (Guid id, ExtendReservationRequest request, SalesOrderService svc, CancellationToken ct)
            => await svc.ExtendReservationAsync(id, request, ct)
        ).WithName("ExtendReservation").WithTags("Sales").RequirePermission(Perms.OrdersConfirm, Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosSale));
        // Releasing uses DELETE with a ReleaseReservationRequest body. Its permission list differs
        // from reserve and extend, using OrdersIssue and PosConfirm.
        module.AddRoute(r => r.MapDelete("/api/v1/sales/documents/{id:guid}/reservations", async (Guid id, ReleaseReservationRequest request, SalesOrderService svc, CancellationToken ct)
            => await svc.ReleaseAsync(id, request, ct)
        ).WithName("ReleaseReservation").WithTags("Sales").RequirePermission(Perms.OrdersIssue, Perms.OrdersEdit, Perms.InvoicesWrite, Perms.PosConfirm));
    }

    // Los enums declarados se muestran como identificadores descriptivos en la API interna.
    static async Task<List<SalesDocumentDto>> Dt(SalesDbContext db, CancellationToken ct)
        => (await db.DocumentTypes.OrderByDescending(t => t.IsSystem).ThenBy(t => t.Name).ToListAsync(ct)).Select(t => new SalesDocumentDto(
                t.Kind, t.Prefix, t.NextNumber, t.Padding, t.Name, t.IsSystem, t.IsActive, t.IssuesFiscal,
                new PrileNix.Sales.Contracts.DocumentTarget(t.FlowTarget, BudgetTarget(t.FlowTarget), t.EmissionTarget == t.FlowTarget ? null : t.EmissionTarget))).ToList();

    // Listado de documentos según el ADR-028: cabecera + líneas proyectadas,
    // tres consultas acotadas independientemente del número de documentos.
    static async Task<List<SalesOrderDto>> Ds(SalesDbContext db, IProductCatalog products, IStockQuery stock, CancellationToken ct, Guid? only = null)
    {
        // El candidato de vínculo se deriva del propio eje documental, sin nombres externos ni recalcular series.
        var orders = await db.Orders.AsNoTracking().Include(o => o.Lines).OrderByDescending(o => ((PrileNix.Domain.Entity)o).CreatedAt)
            .Where(o => only == null || ((PrileNix.Domain.Entity)o).Id == only).ToListAsync(ct);
        // When only is given, the order query above keeps at most that one document, so every
        // following lookup covers just its customer and products. Customer ids are de-duplicated
        // before the single customer query.
        var customerIds = orders.Select(o => o.CustomerId).Distinct().ToList();
        // Customer names are keyed by entity Id. An order whose customer is not found later shows
        // "(sin nombre)" through GetValueOrDefault.
        var customers = await db.Customers.AsNoTracking().Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => ((PrileNix.Domain.Entity)c).Id, c => c.Name, ct);
        // Product ids are collected across the lines of all loaded orders and de-duplicated. The
        // catalog and stock are then asked once each for the whole set.
        var productIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToList();
        // One catalog query for all products. A product missing from the result gives a null
        // product below.
        var catalog = await products.QueryAsync(new PrileNix.Catalog.Contracts.ProductQuery(ProductIds: productIds), ct);
        // Balances for the same product set. A product with no balance gets the default value when
        // availability is computed.
        var balances = await stock.GetBalancesAsync(productIds, ct);
        // The ids are cast to Guid? so Contains can be compared against the nullable
        // SourceDocumentId column.
        var sources = orders.Select(o => (Guid?)((PrileNix.Domain.Entity)o).Id).ToArray();
        // Finds every document whose source is one of the loaded orders and projects it straight
        // into a link DTO. Documents with no source never match, because the source array holds
        // only real ids.
        var downstream = await db.Orders.AsNoTracking().Where(o => sources.Contains(o.SourceDocumentId))
            .Select(o => new { OrderId = o.SourceDocumentId, Link = new PrileNix.Sales.Contracts.SalesDocumentLinkDto(o.Kind, o.Series, o.Number, o.Formatted, o.Status) }).ToListAsync(ct);
        // Grouped by source id. OrderId.Value cannot be null because the query matched only
        // non-null sources. Looking up an order with no derived documents gives an empty sequence
        // rather than an exception.
        var links = downstream.ToLookup(d => d.OrderId!.Value, d => d.Link);
        // Quote lines get an empty availability (three nulls and false) and skip stock entirely;
        // other kinds go through Availability.ForLine with the line quantity and the product
        // balance. ProductType is "service" only when the catalog says StockTracked is false, so
        // an unknown product counts as "good". The total sums the line Totals; history is sorted
        // by At and shipments by ShippedAt.
        return orders.Select(o => new SalesOrderDto(((PrileNix.Domain.Entity)o).Id, o.Kind, o.Series, PriceList.FormatDocumentNumber(o.Number, o.Padding), o.CustomerId, customers.GetValueOrDefault(o.CustomerId, "(sin nombre)"), o.Status, o.TaxRate,
            o.Lines.Select(l => { var product = catalog.GetValueOrDefault(l.ProductId); return new ResolvedSalesLine(l.Description, l.Quantity, l.Price, l.TaxRate, o.Kind == "Quote" ? new PrileNix.Sales.Contracts.LineAvailability(null, null, null, false) : Availability.ForLine(l.Quantity, o.Kind, balances.GetValueOrDefault(l.ProductId))) { ProductId = l.ProductId, Sold = l.Sold, Sort = l.Sort, ProductType = product?.StockTracked == false ? "service" : "good" }; }).ToList(),
            o.CreatedAt, ((IReadOnlyCollection<PrileNix.Sales.Server.Domain.SalesOrderLine>)o.Lines).Sum(l => l.Total), o.Truncated, o.CurrencyCode, o.SalesPeople, o.Comments,
            o.BasedOn, links[((PrileNix.Domain.Entity)o).Id].ToList(), o.Issuance, o.Charged, o.Sold, o.Documented, o.FinanceMode, o.InstallmentMonths,
            o.SourceDocumentId, o.IsAdvanceInvoice, o.FiscalControlNumber, o.SalesPointId, o.SalesPointName, o.ReceivedAmount, o.DueDate, o.Payments, o.CancelledAt, o.SourceDocumentKind, o.SourceDocumentSeries,
            o.History.OrderBy(h => h.At).Select(h => new PrileNix.Sales.Contracts.OrderHistoryDto(h.At, h.Action, h.UserName, h.Note)).ToList(), o.Shipments.OrderBy(s => s.ShippedAt).Select(s => new PrileNix.Sales.Contracts.SalesShipmentDto(s.MovementId, s.MovementNumber, s.ShippedAt)).ToList(), o.NotesInvisible, o.Refund)).ToList();
    }

    /// <summary>
    /// Only "Reservation" and "Order" pass through unchanged. Every other value, including
    /// "Invoice" or null, becomes "Quote". Dt uses this as the budget target of each DocumentTarget
    /// and sends no emission target when it equals the flow target.
    /// </summary>
    static string BudgetTarget(string mode) => mode is "Reservation" or "Order" ? mode : "Quote";
}
