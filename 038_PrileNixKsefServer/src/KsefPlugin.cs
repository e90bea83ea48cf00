using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Application;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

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
        // Net, VAT and gross can be summed per currency, so totals in different currencies are
        // never added together.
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

        // With a page size of 50, rows are ordered by issue date. BuyerName has no fixed width, so
        // it takes the remaining space.
        services.AddList("ksef.sales", "ksef.sale", "Ksef.Sales", "ksef.sales_import")
            .Column("IssueDate", 110).Column("InvoiceNumber", 180).Column("BuyerName").Column("BuyerId", 130)
            .Column("Gross", 120).Column("Status", 130).Column("DocumentNumber", 160)
            .SortBy("IssueDate")
            .Require("KsefNumber", "Status", "Message", "DocumentId", "DocumentNumber", "Settled", "DecidedBy")
            .PageSize(50);
    }

    /// <summary>
    /// Only these two permissions decide whether an import may create customers or products.
    /// Without them the import has to work with existing records.
    /// </summary>
    private static KsefSaleRights Rights(System.Security.Claims.ClaimsPrincipal principal) =>
        new(principal.HasClaim("permission", "sales.customers.manage"), principal.HasClaim("permission", "catalog.products.manage"));

    /// <summary>Fetching from KSeF and importing all sales run as background operations; the rest work on a single imported sale.</summary>
    private static void MapSales(RouteGroupBuilder group)
    {
        // The endpoint only starts the operation. The work resolves the service from its own
        // provider `sp` and captures just the requested date range.
        group.MapPost("/fetch", (KsefSaleFetchRequest request, IBackgroundOperations operations) =>
                operations.Start("ksef.sales.fetch", "Ksef.Sales.Operation.FetchTitle", work: async (sp, progress, ct) =>
                {
                    var imported = await sp.GetRequiredService<KsefSaleService>().FetchAsync(request.From, request.To, ct, progress);
                    // The result links back to the sales list so the user can open the imported
                    // rows.
                    return OperationResult.Done("Ksef.Imported", imported).WithLink("ksef/sales");
                }, module: "ksef.sales"))
            .WithoutTransaction();

        group.MapPost("/import-all", (System.Security.Claims.ClaimsPrincipal principal, ICurrentUser user, IBackgroundOperations operations) =>
                {
                    // Rights and the user name are read here, while the request is still in scope.
                    // The background work captures only these values, not the principal or the
                    // request's services.
                    var rights = Rights(principal);
                    var by = user.UserName;
                    return operations.Start("ksef.sales.import", "Ksef.Sales.Operation.ImportTitle", work: async (sp, progress, ct) =>
                    {
                        // Imported and failed counts are reported together, so a partial run still
                        // finishes as done.
                        var (imported, failed) = await sp.GetRequiredService<KsefSaleService>().ImportAllAsync(rights, by, ct, progress);
                        return OperationResult.Done("Ksef.Sales.Operation.ImportDone", imported, failed).WithLink("ksef/sales");
                    }, module: "ksef.sales");
                })
            .WithoutTransaction();

        group.MapGet("/{id:guid}", async (Guid id, KsefSaleService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)).WithoutTransaction();
        group.MapGet("/{id:guid}/xml", async (Guid id, KsefSaleService service, CancellationToken ct) =>
        {
            var xml = await service.XmlAsync(id, ct);
            // XML is returned as UTF-8 bytes under the same fixed file name for every invoice.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).WithoutTransaction();
        group.MapPost("/{id:guid}/import", async (Guid id, KsefSaleImportRequest request, System.Security.Claims.ClaimsPrincipal principal, KsefSaleService service, CancellationToken ct) =>
            await service.ImportAsync(id, request, Rights(principal), ct)).WithoutTransaction();
        // Unlike the reads and imports above, skip and restore keep the default transaction
        // handling.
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

    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // Every sales route sits in this group and needs the ksef.sales_import permission.
        MapSales(endpoints.MapGroup("/sales").RequirePermission("ksef.sales_import"));

        // Leaf product categories as form options.
        endpoints.MapGet("/options/product-categories", async (IProductFactory catalog, CancellationToken ct) => (await catalog.GetLeafCategoriesAsync(ct))
            .Select(c => new FormOptionDto(c.Id.ToString(), c.Path)).ToList()).RequirePermission("ksef.settings");

        // --- token ---
        endpoints.MapGet("/token", async (KsefTokenService service, CancellationToken ct) => await service.StatusAsync(ct)).RequirePermission("ksef.settings");

        // --- document notes ---
        endpoints.MapGet("/notes", async (IPluginSettings settings, CancellationToken ct) =>
        {
            // Notes need only sales.orders.view, not a KSeF permission. Order screens read this
            // flag without access to KSeF settings.
            var values = await settings.GetAsync("ksef", ct);
            return new KsefNotesInfo(values.Flag("document_notes"));
        }).RequirePermission("sales.orders.view");

        // --- status ---
        endpoints.MapGet("/status", async (KsefStatusService service, CancellationToken ct) => await service.GetAsync(ct)).RequirePermission("ksef.send");
        // The refresh and the status read happen in one call, so the caller gets the updated
        // status in the same response.
        endpoints.MapPost("/status/refresh", async (KsefStatusService service, CancellationToken ct) =>
        {
            await service.RefreshAsync(ct);
            return await service.GetAsync(ct);
        }).WithoutTransaction().RequirePermission("ksef.send");

        // --- submissions ---
        endpoints.MapGet("/documents/{documentId:guid}", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.ForDocumentAsync(documentId, ct) is { } submission ? Results.Ok(submission) : Results.NoContent()).RequirePermission("ksef.send");
        // No Content means there is no warning for this document.
        endpoints.MapGet("/documents/{documentId:guid}/rate-warning", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.RateWarningAsync(documentId, ct) is { } warning ? Results.Ok(warning) : Results.NoContent()).RequirePermission("ksef.send");

        endpoints.MapPost("/documents/{documentId:guid}/send", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
            await service.SendNowAsync(documentId, ct)).WithoutTransaction().RequirePermission("ksef.send");

        endpoints.MapGet("/documents/{documentId:guid}/xml", async (Guid documentId, KsefSendService service, CancellationToken ct) =>
        {
            // The seller NIP is read first because the XML for the document is built with it.
            var xml = await service.XmlAsync(documentId, await service.SellerNipAsync(ct), ct);
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).RequirePermission("ksef.send");

        // The send is queued as a background operation, and the request returns once it has
        // started.
        endpoints.MapPost("/submissions/send-now", (IBackgroundOperations operations) => operations.Start("ksef.send", "Ksef.Operation.SendTitle", work: async (sp, progress, ct) =>
        {
            var send = sp.GetRequiredService<KsefSendService>();
            // New documents are queued before sending, so ones just issued go out in this same
            // pass.
            progress.Step("Ksef.Operation.Queueing");
            await send.EnqueueNewAsync(ct);
            // At most 100 due submissions are sent per run.
            var (accepted, retry, failed, paused) = await send.SendDueAsync(100, null, ct, progress);
            // "not configured" must be checked before the general pause test. It is also non-null,
            // and it gets its own error key.
            if (paused == "not configured") return OperationResult.Failed("Error.ksef_not_configured");
            // Any other pause reason is passed through as text in the failure message.
            if (paused is not null) return OperationResult.Failed("Ksef.Operation.Paused", paused);
            return OperationResult.Done("Ksef.Operation.SendDone", accepted, retry, failed).WithLink("ksef/submissions");
        }, module: "ksef.send")).WithoutTransaction().RequirePermission("ksef.send");

        endpoints.MapPost("/submissions/{id:guid}/retry", async (Guid id, KsefSendService service, CancellationToken ct) =>
        {
            await service.RetryAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("ksef.send");

        // --- purchases ---
        endpoints.MapPost("/purchases/import", (IBackgroundOperations operations) => operations.Start("ksef.import", "Ksef.Operation.ImportTitle", work: async (sp, progress, ct) =>
        {
            // If the import_days setting is missing, the last 3 days are imported.
            var days = (await sp.GetRequiredService<IPluginSettings>().GetAsync("ksef", ct)).Int("import_days", 3);
            var (imported, registered, skipped) = await sp.GetRequiredService<KsefPurchaseRuleRunner>().ImportAsync(days, ct, progress);
            // When rules neither registered nor skipped anything, the shorter message is used. For
            // example, 12 imported with 0 and 0 gives "Ksef.Imported" with 12. Otherwise, 12, 5
            // and 2 all appear.
            var result = registered + skipped == 0
                ? OperationResult.Done("Ksef.Imported", imported)
                : OperationResult.Done("Ksef.PurchaseRule.Operation.Imported", imported, registered, skipped);
            return result.WithLink("ksef/purchases");
        }, module: "ksef.import")).WithoutTransaction().RequirePermission("ksef.import");

        // This uses the same operation kind as the scheduled-window import, but with an explicit
        // From/To range instead of a day count.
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
            // The user name is taken before the work starts, because the work only has its own
            // service provider.
            var by = user.UserName;
            return operations.Start("ksef.import", "Ksef.PurchaseRule.Operation.Title", work: async (sp, progress, ct) =>
            {
                // Callers need both ksef.import and finance.costs.manage, because this books
                // purchases as costs.
                var (registered, skipped) = await sp.GetRequiredService<KsefPurchaseRuleRunner>().ApplyAsync(null, false, by, ct, progress);
                return OperationResult.Done("Ksef.PurchaseRule.Operation.Done", registered, skipped).WithLink("ksef/purchases");
            }, module: "ksef.import");
        }).WithoutTransaction().RequirePermission("ksef.import").RequirePermission("finance.costs.manage");

        // --- purchase rules ---
        var rules = endpoints.MapGroup("/purchase-rules").RequirePermission("ksef.import");
        // The whole group needs ksef.import. Create, update and delete also need
        // finance.costs.manage.
        rules.MapGet("/", async (KsefPurchaseRuleService service, CancellationToken ct) => await service.ListAsync(ct));
        // No Content means no rule exists for this NIP.
        rules.MapGet("/by-nip/{nip}", async (string nip, KsefPurchaseRuleService service, CancellationToken ct) =>
            await service.FindAsync(nip, ct) is { } rule ? Results.Ok(rule) : Results.NoContent());
        // The request is validated before the service is called.
        rules.MapPost("/", async (SaveKsefPurchaseRuleRequest request, KsefPurchaseRuleService service, CancellationToken ct) =>
            new CreatedResponse(await service.CreateAsync(request, ct))).WithValidation<SaveKsefPurchaseRuleRequest>().RequirePermission("finance.costs.manage");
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
        // No Content means no purchase with this KSeF number has been imported.
        endpoints.MapGet("/purchases/by-number/{ksefNumber}", async (string ksefNumber, KsefPurchaseService service, CancellationToken ct) =>
            await service.FindAsync(ksefNumber, ct) is { } purchase ? Results.Ok(purchase) : Results.NoContent()).RequirePermission("ksef.import");
        endpoints.MapGet("/purchases/{id:guid}/xml", async (Guid id, KsefPurchaseService service, CancellationToken ct) =>
        {
            var xml = await service.XmlAsync(id, ct);
            return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "faktura.xml");
        }).WithoutTransaction().RequirePermission("ksef.import");

        // Registering a cost needs both the import permission and the cost-management permission.
        endpoints.MapPost("/purchases/{id:guid}/register", async (Guid id, KsefRegisterCostRequest request, KsefPurchaseService service, CancellationToken ct) =>
            await service.RegisterAsync(id, request, ct)).WithoutTransaction().RequirePermission("ksef.import").RequirePermission("finance.costs.manage");
        endpoints.MapPost("/purchases/{id:guid}/reject", async (Guid id, KsefRejectRequest request, KsefPurchaseService service, CancellationToken ct) =>
        {
            await service.RejectAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("ksef.import");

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
