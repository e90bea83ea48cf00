/*
 * Plugs the KSeF e-invoicing integration into the host. ConfigureServices registers the database
 * context, services, guards, event handlers, scheduled jobs, notification templates, print
 * definitions, query entities with their lists, and the settings form. MapEndpoints exposes HTTP
 * routes over those services. Long work (fetching and importing sales, queueing and sending
 * submissions, importing purchases, registering by rules) is started through
 * IBackgroundOperations. Each work delegate resolves its services from the given provider sp and
 * returns an OperationResult linked to the matching list. Route permissions reuse keys also given
 * to the entities, lists and prints, such as ksef.import and ksef.sales_import.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Settings;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Application;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Ksef.Server.Printing;

namespace PrileNix.Ksef.Server;

/// <summary>
/// Integration with Poland's National e-Invoicing System: submitting invoices to KSeF (with a background queue) and inspecting their status, plus importing sale and purchase invoices from KSeF.
/// </summary>
public sealed class KsefPlugin : IServerPlugin
{
    /// <summary>A correlated lookup against the active <c>ksef.purchase_rules</c> row of the purchase's seller.</summary>
    /// <param name="value">The rule property to select.</param>
    /// <param name="join">An extra join when the value lives outside the rule itself; empty otherwise.</param>
    private static string RuleSql(string value, string join = "") =>
        $"(SELECT {value} FROM ksef.purchase_rules r {join} WHERE r.\"SellerNip\" = {{t}}.\"SellerNip\" AND r.\"IsActive\")";

    /// <summary>Declares the imported-sales query entity and its list over <c>ksef.sales_import</c>.</summary>
    private static void AddSales(IServiceCollection services)
    {
        // Registers the ksef.sale entity under the ksef.sales_import key, which the /sales route
        // group also requires as its permission. Several fields reuse Sales label keys, and
        // DocumentNumber and DocumentId share the Sales.Document label. IssueDate uses the short
        // date format d. The three amounts use N2, two decimals, so 1234.5 shows as 1,234.50 in an
        // English culture.
        services.AddQueryEntity<KsefDbContext, KsefSale>("ksef.sale", "Ksef.Sale", "ksef.sales_import")
            .SummableIn(nameof(KsefSale.Currency), nameof(KsefSale.Net), nameof(KsefSale.Vat), nameof(KsefSale.Gross))
            .Field("KsefNumber", "Ksef.Number")
            .Field("InvoiceNumber", "Common.Number")
            .Field("BuyerName", "Sales.Customer")
            .Field("BuyerId", "Sales.Customer.TaxId")
            .Field("IssueDate", "Sales.Document.IssuedAt", format: "d")
            .Field("Kind", "Ksef.DocumentType")
            .Field("Net", "Sales.Order.NetTotal", format: "N2")
            .Field("Vat", "Sales.Document.VatTotal", format: "N2")
            .Field("Gross", "Sales.Order.GrossTotal", format: "N2")
            .Field("Currency", "Ksef.Currency")
            .Field("Status", "Common.Status")
            .Field("Message", "Ksef.Message")
            .Field("Settled", "Ksef.Sales.Settled")
            .Field("DocumentNumber", "Sales.Document")
            .Field("DocumentId", "Sales.Document")
            .Field("DecidedBy", "Ksef.Sales.DecidedBy")
            .Field("DecidedAt", "Ksef.Sales.DecidedAt")
            .Field(nameof(KsefSale.FetchedAt), "Ksef.ImportedAt");

        // Sorts by IssueDate without desc: true, unlike the submission and purchase lists. Require
        // names seven fields, and five of them are not columns: KsefNumber, Message, DocumentId,
        // Settled and DecidedBy.
        services.AddList("ksef.sales", "ksef.sale", "Ksef.Sales", "ksef.sales_import")
            .Column("IssueDate", 110).Column("InvoiceNumber", 180).Column("BuyerName").Column("BuyerId", 130)
            .Column("Gross", 120).Column("Status", 130).Column("DocumentNumber", 160)
            .SortBy("IssueDate")
            .Require("KsefNumber", "Status", "Message", "DocumentId", "DocumentNumber", "Settled", "DecidedBy")
            .PageSize(50);
    }

    /// <summary>
    /// Builds KsefSaleRights from the caller's claims. The first flag is true when the principal
    /// has the permission claim sales.customers.manage, the second when it has
    /// catalog.products.manage. Both the single import and the import-all operation pass these
    /// flags to KsefSaleService.
    /// </summary>
    private static KsefSaleRights Rights(System.Security.Claims.ClaimsPrincipal principal) =>
        new(principal.HasClaim("permission", "sales.customers.manage"), principal.HasClaim("permission", "catalog.products.manage"));

    /// <summary>Fetching from KSeF and importing all sales run as background operations; the rest work on a single imported sale.</summary>
    private static void MapSales(RouteGroupBuilder group)
    {
        // Returns whatever Start returns, not an import count. The From and To range from the
        // request body is captured by the work delegate.
        group.MapPost("/fetch", (KsefSaleFetchRequest request, IBackgroundOperations operations) =>
                operations.Start("ksef.sales.fetch", "Ksef.Sales.Operation.FetchTitle", work: async (sp, progress, ct) =>
                {
                    // The service is resolved from the operation's own provider sp rather than
                    // injected into the handler, and the operation's progress reporter is passed
                    // on.
                    var imported = await sp.GetRequiredService<KsefSaleService>().FetchAsync(request.From, request.To, ct, progress);
                    // The count returned by FetchAsync becomes the argument of the Ksef.Imported
                    // message, and WithLink points the result at the ksef/sales list.
                    return OperationResult.Done("Ksef.Imported", imported).WithLink("ksef/sales");
                }, module: "ksef.sales"))
            .WithoutTransaction();

        // The principal and current user are taken only to capture plain values for the background
        // work.
        group.MapPost("/import-all", (System.Security.Claims.ClaimsPrincipal principal, ICurrentUser user, IBackgroundOperations operations) =>
                {
                    // Rights are computed here, while the request's principal is at hand, because
                    // the work delegate only receives sp, progress and ct.
                    var rights = Rights(principal);
                    // The user name is captured as a string for the same reason and handed to
                    // ImportAllAsync.
                    var by = user.UserName;
                    return operations.Start("ksef.sales.import", "Ksef.Sales.Operation.ImportTitle", work: async (sp, progress, ct) =>
                    {
                        // ImportAllAsync returns a pair, and both counts go into
                        // Ksef.Sales.Operation.ImportDone, imported first and then failed. For
                        // example, 12 and 2 are passed in that order.
                        var (imported, failed) = await sp.GetRequiredService<KsefSaleService>().ImportAllAsync(rights, by, ct, progress);
                        return OperationResult.Done("Ksef.Sales.Operation.ImportDone", imported, failed).WithLink("ksef/sales");
                    }, module: "ksef.sales");
                })
            .WithoutTransaction();

        // The :guid constraint keeps non-GUID ids from matching this route.
        group.MapGet("/{id:guid}", async (Guid id, KsefSaleService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)).WithoutTransaction();
        group.MapGet("/{id:guid}/xml", async (Guid id, KsefSaleService service, CancellationToken ct) =>
        {
            var xml = await service.XmlAsync(id, ct);
            // The XML string is sent as a download named faktura.xml. Encoding.UTF8.GetBytes turns
            // it into UTF-8 bytes without a byte order mark.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).WithoutTransaction();
        // Unlike import-all, this runs inside the request. The body and the caller's rights go
        // straight to ImportAsync, and its result is the response.
        group.MapPost("/{id:guid}/import", async (Guid id, KsefSaleImportRequest request, System.Security.Claims.ClaimsPrincipal principal, KsefSaleService service, CancellationToken ct) =>
            await service.ImportAsync(id, request, Rights(principal), ct)).WithoutTransaction();
        // Skip and restore answer 204. Unlike the other sales routes, they don't call
        // WithoutTransaction. Only the body's Reason is passed to the service.
        group.MapPost("/{id:guid}/skip", async (Guid id, KsefRejectRequest request, KsefSaleService service, CancellationToken ct) =>
        {
            await service.SkipAsync(id, request.Reason, ct);
            return Results.NoContent();
        });
        group.MapPost("/{id:guid}/restore", async (Guid id, KsefSaleService service, CancellationToken ct) =>
        {
            await service.RestoreAsync(id, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Registrations run in groups: infrastructure and options, plugin services, Sales and Finance
    /// contracts, jobs, templates, prints, the widget, query entities with lists, and finally the
    /// settings form.
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;
        services.AddPluginDbContext<KsefDbContext>();
        services.AddPermissions(KsefPermissions.All);
        services.AddLocalizationResources(typeof(KsefPermissions).Assembly);
        services.AddValidatorsFromAssembly(typeof(KsefPermissions).Assembly, ServiceLifetime.Scoped);
        // KsefOptions is bound from the configuration section named by KsefOptions.Section.
        // Settings edited in the application are declared separately with AddPluginSettings below.
        services.Configure<KsefOptions>(context.Configuration.GetSection(KsefOptions.Section));

        // One client set per KSeF address, shared by every request.
        services.AddSingleton<KsefClients>();
        // The services from here on are scoped, so each request or operation scope gets its own
        // instances; KsefClients above is the one singleton.
        services.AddScoped<KsefEnvironment>();
        services.AddScoped<IKsefGateway, KsefClientGateway>();
        services.AddScoped<KsefTokenService>();
        services.AddScoped<KsefOfflineCertificate>();
        services.AddScoped<KsefNotifications>();
        services.AddScoped<KsefCustomerMail>();
        services.AddScoped<KsefSendService>();
        services.AddScoped<KsefStatusService>();
        services.AddScoped<KsefPurchaseService>();
        services.AddScoped<KsefPurchaseRuleService>();
        services.AddScoped<KsefPurchaseRuleRunner>();
        services.AddScoped<KsefSaleService>();
        services.AddScoped<KsefInvoicePrint>();

        // What Sales and Finance ask of KSeF.
        services.AddScoped<ISalesKsefNumbers, KsefSalesNumbers>();
        services.AddScoped<ISalesDocumentEditGuard, SentDocumentGuard>();
        services.AddScoped<ISalesDocumentCancelGuard, KsefCancelGuard>();
        services.AddDomainEventHandler<SalesDocumentCancelledEvent, KsefDocumentCancelledHandler>();
        // OfflineFileHandler is registered for two events, a document change and a notes change,
        // so both reach the same handler type.
        services.AddDomainEventHandler<SalesDocumentChangedEvent, OfflineFileHandler>();
        services.AddDomainEventHandler<SalesDocumentNotesChangedEvent, OfflineFileHandler>();
        services.AddScoped<IIncomingInvoiceSource, KsefIncomingInvoices>();
        services.AddScoped<ITestCopyCleaner, KsefTestCopyCleaner>();
        services.AddMenuBadge<KsefPurchasesMenuBadge>();
        services.AddMenuBadge<KsefSalesMenuBadge>();

        // Standard five-field cron: sending runs every five minutes.
        services.AddScheduledJob<KsefSendJob>(KsefKeys.SendJob, "Job.ksef.send", "*/5 * * * *");
        // Purchase import runs once a day at 06:00.
        services.AddScheduledJob<KsefImportJob>(KsefKeys.ImportJob, "Job.ksef.import", "0 6 * * *");
        // Status check runs every ten minutes.
        services.AddScheduledJob<KsefStatusJob>(KsefKeys.StatusJob, "Job.ksef.status", "*/10 * * * *");
        // Sales fetch runs daily at 06:30, half an hour after the purchase import.
        services.AddScheduledJob<KsefSaleFetchJob>(KsefSaleKeys.FetchJob, "Job.ksef.sales", "30 6 * * *");

        // The strings after each label key name the template's parameters. The customer invoice
        // template takes seven of them.
        services.AddNotificationTemplate(KsefKeys.RejectedTemplate, "Notification.ksef.rejected", "number", "message", "link");
        services.AddNotificationTemplate(KsefKeys.StatusTemplate, "Notification.ksef.status_changed", "status", "message");
        services.AddNotificationTemplate(KsefKeys.CustomerInvoiceTemplate, "Notification.ksef.invoice_for_customer",
            "number", "name", "gross", "topay", "due", "ksef", "company");

        // The last argument is a permission key. The purchase and sale prints use ksef.import and
        // ksef.sales_import, the same keys their endpoints require.
        services.AddPrintDefinition<KsefConfirmationPrintProvider>(KsefKeys.ConfirmationPrint, "Print.ksef.confirmation", "sales.orders.view");
        services.AddPrintDefinition<KsefInvoicePrintProvider>(KsefKeys.InvoicePrint, "Print.ksef.invoice", "sales.orders.view");
        services.AddPrintDefinition<KsefPurchasePrintProvider>(KsefKeys.PurchasePrint, "Print.ksef.purchase", "ksef.import");
        services.AddPrintDefinition<KsefSalePrintProvider>(KsefSaleKeys.Print, "Print.ksef.sale-invoice", "ksef.sales_import");
        // Both rules are added under IPrintRule, so resolving IEnumerable<IPrintRule> yields both
        // of them.
        services.AddScoped<IPrintRule, KsefConfirmationPrintRule>();
        services.AddScoped<IPrintRule, KsefInvoicePrintRule>();

        // The status widget is tied to ksef.send, the permission the /status routes require.
        services.AddDashboardWidget(KsefKeys.StatusWidget, "Widget.ksef.status", "ksef.send");

        // Each helper adds one query entity and one list. AddSubmissions also extends the
        // sales.document entity with a computed KsefStatus column.
        AddSubmissions(services);
        AddPurchases(services);
        AddSales(services);

        // Turns keys into form options whose label key is the prefix plus the value. For example,
        // Enum.GetNames<KsefSaleMode>() with prefix Enum.KsefSaleMode gives the option History
        // labelled Enum.KsefSaleMode.History.
        var choices = (string prefix, IEnumerable<string> values) =>
            values.Select(v => new FormOptionDto(v, $"{prefix}.{v}")).ToList();
        // Defaults are strings even for Boolean and Number fields. AuthMethod defaults to token,
        // while Environment and TestLighthouse have no default. ImportDays defaults to 3, and the
        // purchase import endpoint also falls back to 3. TestLighthouse leaves out
        // KsefAvailability.Unknown. NotifyGroup and ProductCategory load their options from the
        // /options/groups and /options/product-categories routes mapped below. Secrets with a
        // third argument list accepted file extensions, such as .pem,.key.
        services.AddPluginSettings(KsefKeys.Settings, "Ksef.Settings", "ksef.settings")
            .Field(KsefKeys.AuthMethod, "Ksef.Settings.AuthMethod", ParameterType.Select, KsefKeys.AuthByToken,
                choices("Ksef.Settings.AuthMethod", [KsefKeys.AuthByToken, KsefKeys.AuthByCertificate]))
            .Secret(KsefKeys.Token, "Ksef.Settings.Token")
            .Secret(KsefKeys.AuthCertificate, "Ksef.Settings.AuthCertificate", ".pem,.crt,.cer")
            .Secret(KsefKeys.AuthKey, "Ksef.Settings.AuthKey", ".pem,.key")
            .Secret(KsefKeys.AuthKeyPassword, "Ksef.Settings.AuthKeyPassword")
            .Secret(KsefKeys.OfflineCertificate, "Ksef.Settings.OfflineCertificate", ".pem,.crt,.cer")
            .Secret(KsefKeys.OfflineKey, "Ksef.Settings.OfflineKey", ".pem,.key")
            .Secret(KsefKeys.OfflineKeyPassword, "Ksef.Settings.OfflineKeyPassword")
            .Field(KsefKeys.Environment, "Ksef.Settings.Environment", ParameterType.Select, null,
                choices("Ksef.Environment", KsefEnvironment.All))
            .Field(KsefKeys.Anonymize, "Ksef.Settings.TestAnonymize", ParameterType.Boolean, "true")
            .Field(KsefKeys.TestNip, "Ksef.Settings.TestNip")
            .Field(KsefKeys.TestLighthouse, "Ksef.Settings.TestLighthouse", ParameterType.Select, null,
                choices("Enum.KsefAvailability", Enum.GetNames<KsefAvailability>().Where(n => n != nameof(KsefAvailability.Unknown))))
            .Field(KsefKeys.AutoSend, "Ksef.Settings.AutoSend", ParameterType.Boolean, "false")
            .Field(KsefKeys.SendFrom, "Ksef.Settings.SendFrom")
            .Field(KsefKeys.ImportDays, "Ksef.Settings.ImportDays", ParameterType.Number, "3")
            .Field(KsefKeys.NotifyGroup, "Ksef.Settings.NotifyGroup", ParameterType.Select, null, null, "api/ksef/options/groups")
            .Field(KsefKeys.SendToCustomer, "Ksef.Settings.SendToCustomer", ParameterType.Boolean, "false")
            .Field(KsefKeys.CustomerPrint, "Ksef.Settings.CustomerPrint", ParameterType.Boolean, "false")
            .Field(KsefKeys.CustomerOrderNumber, "Ksef.Settings.CustomerOrderNumber", ParameterType.Boolean, "true")
            .Field(KsefKeys.LineDescriptions, "Ksef.Settings.LineDescriptions", ParameterType.Boolean, "true")
            .Field(KsefKeys.DocumentNotes, "Ksef.Settings.DocumentNotes", ParameterType.Boolean, "false")
            .Field(KsefSaleKeys.Mode, "Ksef.Settings.SalesMode", ParameterType.Select, nameof(KsefSaleMode.History),
                choices("Enum.KsefSaleMode", Enum.GetNames<KsefSaleMode>()))
            .Field(KsefSaleKeys.Items, "Ksef.Settings.SalesItems", ParameterType.Select, nameof(KsefSaleItems.Text),
                choices("Enum.KsefSaleItems", Enum.GetNames<KsefSaleItems>()))
            .Field(KsefSaleKeys.CreateProducts, "Ksef.Settings.SalesCreateProducts", ParameterType.Boolean, "false")
            .Field(KsefSaleKeys.ConsumerCards, "Ksef.Settings.SalesConsumerCards", ParameterType.Boolean, "false")
            .Field(KsefSaleKeys.ProductCategory, "Ksef.Settings.SalesProductCategory", ParameterType.Select, null, null, "api/ksef/options/product-categories")
            .Field(KsefSaleKeys.ProductPrefix, "Ksef.Settings.SalesProductPrefix", ParameterType.Text, KsefSaleKeys.DefaultPrefix)
            .Field(KsefSaleKeys.ProductPrice, "Ksef.Settings.SalesProductPrice", ParameterType.Boolean, "false")
            .Field(KsefSaleKeys.AutoFetch, "Ksef.Settings.SalesAutoFetch", ParameterType.Boolean, "false");
    }

    /// <summary>Declares the submission query entity and its list over <c>ksef.send</c>.</summary>
    private static void AddSubmissions(IServiceCollection services)
    {
        // Registers the submission entity under ksef.send, the permission the submission routes
        // require. Field keys come from nameof, so renaming a KsefSubmission property also renames
        // its field key.
        services.AddQueryEntity<KsefDbContext, KsefSubmission>(KsefKeys.SubmissionEntity, "Ksef.Submission", "ksef.send")
            .Field(nameof(KsefSubmission.DocumentNumber), "Sales.Document")
            .Field(nameof(KsefSubmission.DocumentId), "Sales.Document")
            .Field(nameof(KsefSubmission.DocumentType), "Ksef.DocumentType")
            .Field(nameof(KsefSubmission.IssueDate), "Sales.Document.IssuedAt", format: "d")
            .Field(nameof(KsefSubmission.Status), "Common.Status")
            .Field(nameof(KsefSubmission.KsefNumber), "Ksef.Number")
            .Field(nameof(KsefSubmission.AcceptedAt), "Ksef.AcceptedAt")
            .Field(nameof(KsefSubmission.Attempts), "Ksef.Attempts")
            .Field(nameof(KsefSubmission.NextAttemptAt), "Ksef.NextAttemptAt")
            .Field(nameof(KsefSubmission.Message), "Ksef.Message")
            .Field(nameof(KsefSubmission.CreatedAt), "Common.CreatedAt");

        // Shows the newest submissions first by CreatedAt, and KsefNumber gets the widest column
        // at 300. Require adds DocumentId, which is not a column, alongside Status.
        services.AddList(KsefKeys.Submissions, KsefKeys.SubmissionEntity, "Ksef.Submissions", "ksef.send")
            .Column(nameof(KsefSubmission.IssueDate), 110).Column(nameof(KsefSubmission.DocumentNumber), 160)
            .Column(nameof(KsefSubmission.Status), 130).Column(nameof(KsefSubmission.KsefNumber), 300)
            .Column(nameof(KsefSubmission.AcceptedAt), 160).Column(nameof(KsefSubmission.Message))
            .SortBy(nameof(KsefSubmission.CreatedAt), desc: true)
            .Require(nameof(KsefSubmission.DocumentId), nameof(KsefSubmission.Status))
            .PageSize(50);

        // The sales register: the status of each document's submission, empty when it has none.
        services.ExtendQueryEntity("sales.document")
            .Computed("KsefStatus", "Ksef.Status", """
                (SELECT s."Status" FROM "ksef"."submissions" s WHERE s."DocumentId" = {t}."Id")
                """, ListFieldType.Text, valuePrefix: "Enum.KsefSubmissionStatus.");
    }

    /// <summary>Declares the purchase query entity and its list over <c>ksef.import</c>; the seller's active rule is looked up by <see cref="RuleSql"/>.</summary>
    private static void AddPurchases(IServiceCollection services)
    {
        // RuleKind and AutoRegister are computed with RuleSql. Inside its interpolated string,
        // {{t}} comes out as a literal {t}. So RuleSql("r.\"Kind\"") yields (SELECT r."Kind" FROM
        // ksef.purchase_rules r  WHERE r."SellerNip" = {t}."SellerNip" AND r."IsActive"), the same
        // {t} placeholder the KsefStatus column uses for the outer row.
        services.AddQueryEntity<KsefDbContext, KsefPurchase>(KsefKeys.PurchaseEntity, "Ksef.Purchase", "ksef.import")
            .SummableIn(nameof(KsefPurchase.Currency), nameof(KsefPurchase.Net), nameof(KsefPurchase.Vat), nameof(KsefPurchase.Gross))
            .Field(nameof(KsefPurchase.KsefNumber), "Ksef.Number")
            .Field(nameof(KsefPurchase.InvoiceNumber), "Common.Number")
            .Field(nameof(KsefPurchase.SellerNip), "Ksef.SellerNip")
            .Field(nameof(KsefPurchase.SellerName), "Ksef.Seller")
            .Field(nameof(KsefPurchase.IssueDate), "Sales.Document.IssuedAt", format: "d")
            .Field(nameof(KsefPurchase.Net), "Sales.Order.NetTotal", format: "N2")
            .Field(nameof(KsefPurchase.Vat), "Sales.Document.VatTotal", format: "N2")
            .Field(nameof(KsefPurchase.Gross), "Sales.Order.GrossTotal", format: "N2")
            .Field(nameof(KsefPurchase.Currency), "Ksef.Currency")
            .Field(nameof(KsefPurchase.Status), "Common.Status")
            .Field(nameof(KsefPurchase.CostDocumentId), "Ksef.CostDocument")
            .Field(nameof(KsefPurchase.CostDocumentNumber), "Ksef.CostDocument")
            .Field(nameof(KsefPurchase.RejectReason), "Ksef.RejectReason")
            .Field(nameof(KsefPurchase.Message), "Ksef.Message")
            .Field(nameof(KsefPurchase.ByRule), "Ksef.PurchaseRule.ByRule")
            .Field(nameof(KsefPurchase.DecidedBy), "Ksef.DecidedBy")
            .Field(nameof(KsefPurchase.ImportedAt), "Ksef.ImportedAt")
            .Computed("RuleKind", "Ksef.PurchaseRule.Kind", RuleSql("r.\"Kind\""), ListFieldType.Text)
            .Computed("AutoRegister", "Ksef.PurchaseRule.AutoRegister", RuleSql("r.\"AutoRegister\""), ListFieldType.Boolean);

        // Shows the newest purchases first by IssueDate. Require lists eight fields, including
        // KsefNumber, Message and CostDocumentId, which are not columns.
        services.AddList(KsefKeys.Purchases, KsefKeys.PurchaseEntity, "Ksef.Purchases", "ksef.import")
            .Column(nameof(KsefPurchase.IssueDate), 110).Column(nameof(KsefPurchase.InvoiceNumber), 180)
            .Column(nameof(KsefPurchase.SellerName)).Column(nameof(KsefPurchase.SellerNip), 130)
            .Column(nameof(KsefPurchase.Gross), 120).Column(nameof(KsefPurchase.Status), 130)
            .Column(nameof(KsefPurchase.CostDocumentNumber), 160)
            .SortBy(nameof(KsefPurchase.IssueDate), desc: true)
            .Require(nameof(KsefPurchase.KsefNumber), nameof(KsefPurchase.InvoiceNumber), nameof(KsefPurchase.SellerNip),
                nameof(KsefPurchase.SellerName), nameof(KsefPurchase.Status), nameof(KsefPurchase.Message),
                nameof(KsefPurchase.CostDocumentId), nameof(KsefPurchase.CostDocumentNumber))
            .PageSize(50);
    }

    /// <summary>
    /// Paths are relative to the builder the host passes in. Most routes carry their own
    /// RequirePermission, while the sales and purchase-rule routes get theirs from a group.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // Every route added by MapSales lives under /sales and requires ksef.sales_import.
        MapSales(endpoints.MapGroup("/sales").RequirePermission("ksef.sales_import"));

        // Leaf product categories as form options.
        endpoints.MapGet("/options/product-categories", async (IProductFactory catalog, CancellationToken ct) => (await catalog.GetLeafCategoriesAsync(ct))
            .Select(c => new FormOptionDto(c.Id.ToString(), c.Path)).ToList()).RequirePermission("ksef.settings");

        // --- token ---
        endpoints.MapGet("/token", async (KsefTokenService service, CancellationToken ct) => await service.StatusAsync(ct)).RequirePermission("ksef.settings");

        // --- document notes ---
        endpoints.MapGet("/notes", async (IPluginSettings settings, CancellationToken ct) =>
        {
            // Reads the ksef settings by plain string keys and returns only the document_notes
            // flag. A caller with sales.orders.view can therefore read it without ksef.settings.
            var values = await settings.GetAsync("ksef", ct);
            return new KsefNotesInfo(values.Flag("document_notes"));
        }).RequirePermission("sales.orders.view");

        // --- status ---
        endpoints.MapGet("/status", async (KsefStatusService service, CancellationToken ct) => await service.GetAsync(ct)).RequirePermission("ksef.send");
        // Refresh completes before the state is read, so the response reflects the refresh.
        endpoints.MapPost("/status/refresh", async (KsefStatusService service, CancellationToken ct) =>
        {
            await service.RefreshAsync(ct);
            return await service.GetAsync(ct);
        }).WithoutTransaction().RequirePermission("ksef.send");

        // --- submissions ---
        endpoints.MapGet("/documents/{documentId:guid}", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.ForDocumentAsync(documentId, ct) is { } submission ? Results.Ok(submission) : Results.NoContent()).RequirePermission("ksef.send");
        // Both document lookups return 200 with a body, or 204 when the service returns null.
        endpoints.MapGet("/documents/{documentId:guid}/rate-warning", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.RateWarningAsync(documentId, ct) is { } warning ? Results.Ok(warning) : Results.NoContent()).RequirePermission("ksef.send");

        // Sends one document within the request and returns the service's result. The queue-wide
        // send is the background operation further down.
        endpoints.MapPost("/documents/{documentId:guid}/send", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.SendNowAsync(documentId, ct)).WithoutTransaction().RequirePermission("ksef.send");

        endpoints.MapGet("/documents/{documentId:guid}/xml", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
        {
            // SellerNipAsync is awaited while the arguments are evaluated, so it finishes before
            // XmlAsync starts.
            var xml = await service.XmlAsync(documentId, await service.SellerNipAsync(ct), ct);
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).RequirePermission("ksef.send");

        // The Queueing step is reported first, and EnqueueNewAsync completes before SendDueAsync
        // begins.
        endpoints.MapPost("/submissions/send-now", (IBackgroundOperations operations) => operations.Start("ksef.send", "Ksef.Operation.SendTitle", work: async (sp, progress, ct) =>
        {
            var send = sp.GetRequiredService<KsefSendService>();
            progress.Step("Ksef.Operation.Queueing");
            await send.EnqueueNewAsync(ct);
            // SendDueAsync returns three counts and a pause reason, and only a null reason leads
            // to a Done result.
            var (accepted, retry, failed, paused) = await send.SendDueAsync(100, null, ct, progress);
            // The exact text "not configured" maps to Error.ksef_not_configured. Any other
            // non-null reason becomes the argument of Ksef.Operation.Paused, and the counts are
            // then not reported.
            if (paused == "not configured") return OperationResult.Failed("Error.ksef_not_configured");
            if (paused is not null) return OperationResult.Failed("Ksef.Operation.Paused", paused);
            return OperationResult.Done("Ksef.Operation.SendDone", accepted, retry, failed).WithLink("ksef/submissions");
        }, module: "ksef.send")).WithoutTransaction().RequirePermission("ksef.send");

        // Retry runs inside the request and answers 204.
        endpoints.MapPost("/submissions/{id:guid}/retry", async (Guid id, KsefSendService service, CancellationToken ct) =>
        {
            await service.RetryAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("ksef.send");

        // --- purchases ---
        endpoints.MapPost("/purchases/import", (IBackgroundOperations operations) => operations.Start("ksef.import", "Ksef.Operation.ImportTitle", work: async (sp, progress, ct) =>
        {
            // The day count comes from the ksef settings' import_days value, with 3 when it is
            // absent, and goes to the runner's day-count overload.
            var days = (await sp.GetRequiredService<IPluginSettings>().GetAsync("ksef", ct)).Int("import_days", 3);
            var (imported, registered, skipped) = await sp.GetRequiredService<KsefPurchaseRuleRunner>().ImportAsync(days, ct, progress);
            // Chooses the short message when rules handled nothing. Imported 5, registered 0,
            // skipped 0 gives Ksef.Imported with 5, while 5, 2, 1 gives
            // Ksef.PurchaseRule.Operation.Imported with all three.
            var result = registered + skipped == 0
                ? OperationResult.Done("Ksef.Imported", imported)
                : OperationResult.Done("Ksef.PurchaseRule.Operation.Imported", imported, registered, skipped);
            return result.WithLink("ksef/purchases");
        }, module: "ksef.import")).WithoutTransaction().RequirePermission("ksef.import");

        // Works like the import above, but takes the From and To range from the request body. Both
        // use the operation key ksef.import and the same title.
        endpoints.MapPost("/purchases/fetch", (KsefPurchaseFetchRequest request, IBackgroundOperations operations) => operations.Start("ksef.import", "Ksef.Operation.ImportTitle", work: async (sp, progress, ct) =>
        {
            var (imported, registered, skipped) = await sp.GetRequiredService<KsefPurchaseRuleRunner>().ImportAsync(request.From, request.To, ct, progress);
            var result = registered + skipped == 0
                ? OperationResult.Done("Ksef.Imported", imported)
                : OperationResult.Done("Ksef.PurchaseRule.Operation.Imported", imported, registered, skipped);
            return result.WithLink("ksef/purchases");
        }, module: "ksef.import")).WithoutTransaction().RequirePermission("ksef.import");

        // Registering by rules runs as a background operation, like the imports.
        endpoints.MapPost("/purchases/register-by-rules", (ICurrentUser user, IBackgroundOperations operations) =>
        {
            // The user name is captured before Start because the work delegate has no access to
            // the request's user.
            var by = user.UserName;
            return operations.Start("ksef.import", "Ksef.PurchaseRule.Operation.Title", work: async (sp, progress, ct) =>
            {
                // ApplyAsync reports registered and skipped counts, so 4 and 1 become the
                // arguments of Ksef.PurchaseRule.Operation.Done.
                var (registered, skipped) = await sp.GetRequiredService<KsefPurchaseRuleRunner>().ApplyAsync(null, false, by, ct, progress);
                return OperationResult.Done("Ksef.PurchaseRule.Operation.Done", registered, skipped).WithLink("ksef/purchases");
            }, module: "ksef.import");
        }).WithoutTransaction().RequirePermission("ksef.import").RequirePermission("finance.costs.manage");

        // --- purchase rules ---
        var rules = endpoints.MapGroup("/purchase-rules").RequirePermission("ksef.import");
        // Reads need only the group's ksef.import. Create, update and delete chain
        // finance.costs.manage on top.
        rules.MapGet("/", async (KsefPurchaseRuleService service, CancellationToken ct) => await service.ListAsync(ct));
        // Returns 204 when no rule is found for the NIP.
        rules.MapGet("/by-nip/{nip}", async (string nip, KsefPurchaseRuleService service, CancellationToken ct) =>
            await service.FindAsync(nip, ct) is { } rule ? Results.Ok(rule) : Results.NoContent());
        // Answers with a CreatedResponse around whatever CreateAsync returns. WithValidation uses
        // the SaveKsefPurchaseRuleRequest validator, registered at startup from the assembly
        // holding KsefPermissions.
        rules.MapPost("/", async (SaveKsefPurchaseRuleRequest request, KsefPurchaseRuleService service, CancellationToken ct) =>
            new CreatedResponse(await service.CreateAsync(request, ct))).WithValidation<SaveKsefPurchaseRuleRequest>().RequirePermission("finance.costs.manage");
        // Update uses the same request type and validator as create and answers 204.
        rules.MapPut("/{id:guid}", async (Guid id, SaveKsefPurchaseRuleRequest request, KsefPurchaseRuleService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveKsefPurchaseRuleRequest>().RequirePermission("finance.costs.manage");
        rules.MapDelete("/{id:guid}", async (Guid id, KsefPurchaseRuleService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.costs.manage");

        endpoints.MapGet("/purchases/{id:guid}", async (Guid id, KsefPurchaseService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)).RequirePermission("ksef.import");
        // Looks a purchase up by its KSeF number and answers 204 when there is none.
        endpoints.MapGet("/purchases/by-number/{ksefNumber}", async (string ksefNumber, KsefPurchaseService service, CancellationToken ct) =>
            await service.FindAsync(ksefNumber, ct) is { } purchase ? Results.Ok(purchase) : Results.NoContent()).RequirePermission("ksef.import");
        endpoints.MapGet("/purchases/{id:guid}/xml", async (Guid id, KsefPurchaseService service, CancellationToken ct) =>
        {
            var xml = await service.XmlAsync(id, ct);
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).WithoutTransaction().RequirePermission("ksef.import");

        // Chains finance.costs.manage after ksef.import and is marked WithoutTransaction. The
        // service's result becomes the response.
        endpoints.MapPost("/purchases/{id:guid}/register", async (Guid id, KsefRegisterCostRequest request, KsefPurchaseService service, CancellationToken ct) =>
            await service.RegisterAsync(id, request, ct)).WithoutTransaction().RequirePermission("ksef.import").RequirePermission("finance.costs.manage");
        // Passes the whole request to RejectAsync, whereas the sales skip route passes only
        // request.Reason.
        endpoints.MapPost("/purchases/{id:guid}/reject", async (Guid id, KsefRejectRequest request, KsefPurchaseService service, CancellationToken ct) =>
        {
            await service.RejectAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("ksef.import");

        // Restore answers 204 and, like reject, runs without WithoutTransaction.
        endpoints.MapPost("/purchases/{id:guid}/restore", async (Guid id, KsefPurchaseService service, CancellationToken ct) =>
        {
            await service.RestoreAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("ksef.import");

        // --- option lists ---
        endpoints.MapGet("/options/groups", async (IUserDirectory directory, CancellationToken ct) => (await directory.GetGroupsAsync(ct))
            .Select(g => new FormOptionDto(g.Id.ToString(), g.Name)).ToList()).RequirePermission("core.plugins.settings");
    }
}
