using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Endpoints;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Documents;

namespace PrileNix.Sales.Server;

/// <summary>
/// The Sales module: customers, customer groups, points of sale, prices, orders, documents and stats.
/// </summary>
public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// The factory layout sets the totals and the comparison side by side in the first row (6 + 6
    /// columns, the comparison placed at column 6). The ranking and the order statuses fill the
    /// second row (4 + 4 columns, at columns 0 and 4).
    /// </summary>
    private static void AddDashboardWidgets(IServiceCollection services)
    {
        // Built once and shared by the three widgets that offer a measure, so they list the same
        // choices.
        var measures = Options<SalesMeasure>();
        services.AddDashboardShortcut("Sales.Document.NewReceipt",
            "sales/documents", "sales.document.receipt", "sales.documents.issue", "sales.orders.view",
            "e-icons e-description", "sales.receipt");
        services.AddDashboardShortcut("Sales.Document.NewInvoice",
            "sales/documents", "sales.document.invoice", "sales.documents.issue", "sales.orders.view",
            "e-icons e-file-new");
        services.AddDashboardShortcut("Sales.Order.New",
            "sales/orders", "sales.order.new", "sales.orders.manage", "sales.orders.view",
            "e-icons e-list-unordered", "sales.order");
        services.AddDashboardShortcut("Sales.Customer.New",
            "sales/customers", "sales.customer.new", "sales.customers.manage", "sales.orders.view",
            "e-icons e-user");
        // The period totals the factory dashboard ships. The measure picks what one "count" means, the warehouse
        // scopes the figures.
        services.AddDashboardWidget("sales.period-sales", "Widget.SalesPeriod", "sales.orders.view")
            .Size(6, 3, minCols: 3, minRows: 2)
            .Description("Widget.SalesPeriod.Description")
            .Parameter("period", "Widget.Param.Period", ParameterType.DateRange, "this-month")
            .Parameter("compare", "Widget.Param.ComparePrevious", ParameterType.Boolean, "true")
            .Parameter("measure", "Widget.Param.Measure", ParameterType.Select, "Net", options: measures)
            .Parameter("warehouse", "Widget.Param.Warehouse", ParameterType.Select, optionsEndpoint: "api/inventory/warehouses/options")
            .InFactoryDashboard();
        // The same figures set against a comparison period, grouped as the user picks. Sits beside the totals.
        services.AddDashboardWidget("sales.period-comparison", "Widget.SalesComparison", "sales.orders.view")
            .Size(6, 3, minCols: 4, minRows: 2)
            .Description("Widget.SalesComparison.Description")
            .Parameter("period", "Widget.Param.Period", ParameterType.DateRange, "this-month")
            .Parameter("compareTo", "Widget.Param.CompareTo", ParameterType.Select, "PreviousYear",
                options: [new("Previous", "Enum.SalesComparison.Previous"), new("PreviousYear", "Enum.SalesComparison.PreviousYear")])
            .Parameter("grouping", "Widget.Param.Grouping", ParameterType.Select, "Day", options: Options<StatsGrouping>())
            .Parameter("measure", "Widget.Param.Measure", ParameterType.Select, "Net", options: measures)
            .Parameter("warehouse", "Widget.Param.Warehouse", ParameterType.Select, optionsEndpoint: "api/inventory/warehouses/options")
            .InFactoryDashboard(0, 6);
        // The factory's second row: the ranking at column 0, then the order statuses beside it at 4.
        services.AddDashboardWidget("sales.ranking", "Widget.SalesRanking", "sales.orders.view")
            .Size(4, 3, minCols: 3, minRows: 2)
            .Description("Widget.SalesRanking.Description")
            .Parameter("subject", "Widget.Param.RankingSubject", ParameterType.Select, "Customers", options: Options<SalesRankingSubject>())
            .Parameter("period", "Widget.Param.Period", ParameterType.DateRange, "this-month")
            .Parameter("top", "Widget.Param.Top", ParameterType.Number, "5")
            .Parameter("measure", "Widget.Param.Measure", ParameterType.Select, "Net", options: measures)
            .Parameter("warehouse", "Widget.Param.Warehouse", ParameterType.Select, optionsEndpoint: "api/inventory/warehouses/options")
            .InFactoryDashboard(3, 0);
        // This widget takes only a period and a warehouse, and its default period is the last 30
        // days rather than this month.
        services.AddDashboardWidget("sales.orders-by-status", "Sales.Order.ByStatus", "sales.orders.view")
            .Size(4, 3, minCols: 3, minRows: 2)
            .Description("Widget.OrdersByStatus.Description")
            .Parameter("period", "Widget.Param.Period", ParameterType.DateRange, "last-30-days")
            .Parameter("warehouse", "Widget.Param.Warehouse", ParameterType.Select, optionsEndpoint: "api/inventory/warehouses/options")
            .InFactoryDashboard(3, 4);
    }

    // Options read straight off the enum, so a member added later reaches the list with no second edit.
    private static List<FormOptionDto> Options<TEnum>() where TEnum : struct, Enum =>
        [.. Enum.GetNames<TEnum>().Select(n => new FormOptionDto(n, $"Enum.{typeof(TEnum).Name}.{n}"))];

    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGroup("/customers").MapCustomerEndpoints();
        endpoints.MapGroup("/customer-groups").MapCustomerGroupEndpoints();
        endpoints.MapGroup("/points-of-sale").MapPointOfSaleEndpoints();
        // First-run: company data, the first store point and its warehouse, taken together.
        var setup = endpoints.MapGroup("/setup")
            .RequirePermission("core.company.manage")
            .RequirePermission("sales.points.manage")
            .RequirePermission("inventory.warehouses.manage");
        // Both setup routes sit in the group above, so they carry its permission requirements.
        setup.MapGet("/", async (FirstSetupService service, CancellationToken ct) => await service.GetStatusAsync(ct));
        setup.MapPost("/", async (FirstSetupRequest request, FirstSetupService service, CancellationToken ct) => await service.ApplyAsync(request, ct))
            .WithValidation<FirstSetupRequest>();
        // Neither price route sits behind a permission beyond sign-in: whoever keys an order in needs the prices.
        endpoints.MapGet("/prices/sources", (ICustomerPrices prices) =>
            new SalesPriceSourcesDto(prices.HasSources)).RequireAuthorization();
        // What varies must come from one resolver. The rule is per customer and per day, so the order form asks which
        // price each line carries and shows that, instead of guessing from its own copy of the lookup.
        endpoints.MapPost("/prices", async (SalesPricesRequest request, ICustomerPrices prices, TimeProvider clock, CancellationToken ct) =>
        {
            // Duplicates are dropped before the cap, so repeated ids never use up places in the
            // limit. For example, 600 ids holding 200 repeats leave 400 distinct ones, and all of
            // them are priced. Only the first 500 distinct ids are passed on, and any beyond that
            // get no price.
            var ids = request.ProductIds.Distinct().Take(ListLimit).ToList();
            // With no date in the request, the day is today by the injected clock in local time,
            // not UTC. So the same request can resolve a different day's rule on either side of
            // local midnight.
            var date = request.Date ?? DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
            var result = await prices.GetLinePricesAsync(new PriceQuery(request.CustomerId, date, ids), ct);
            // An empty description is sent as null, so the client has a single "no description"
            // value to check for.
            return result.Values.Select(p => new SalesPriceDto(p.ProductId, p.ListPrice, p.LineDiscountPercent,
                p.Source.Kind, string.IsNullOrEmpty(p.Source.Description) ? null : p.Source.Description,
                p.ExcludesCustomerDiscount, p.IsBinding)).ToList();
        }).RequireAuthorization();
        MapOrders(endpoints.MapGroup("/orders"));
        MapStats(endpoints.MapGroup("/stats"));
        // Every issued sales document, newest first.
        endpoints.MapGet("/documents", static (SalesDbContext db, CancellationToken ct) => ListAsync(db, ct))
            .RequirePermission("sales.orders.view");
        MapPortalAccounts(endpoints);
        // When the reader finds nothing, the thrown not-found exception becomes the response
        // instead of a null body.
        endpoints.MapGet("/documents/{id:guid}", async (Guid id, SalesDocumentReader documents, CancellationToken ct) =>
                await documents.GetAsync(id, true, ct) ?? throw new NotFoundException("SalesDocument", id))
            .RequirePermission("sales.orders.view");

        // Editing an issued document is an override behind its own permission.
        endpoints.MapGet("/documents/{id:guid}/editability", async (Guid id, SalesDocumentEditing editing, CancellationToken ct)
                => await editing.EditabilityAsync(id, ct))
            .RequirePermission("sales.documents.edit-issued");
        endpoints.MapPut("/documents/{id:guid}", static async (Guid id, UpdateSalesDocumentRequest request,
                SalesDocumentEditing editing, CancellationToken ct) =>
        {
            // The answer is 204 with no body, so the client has to fetch the document again to see
            // the saved state.
            await editing.UpdateAsync(id, request, ct);
            return Results.NoContent();
        })
            .WithValidation<UpdateSalesDocumentRequest>()
            .RequirePermission("sales.documents.edit-issued");
        // Only the free-text notes of a document.
        endpoints.MapPut("/documents/{id:guid}/notes", static async (Guid id, UpdateSalesDocumentNotesRequest request,
                SalesDocumentEditing editing, CancellationToken ct) =>
        {
            // Unlike the full update, this route has no request validator. The notes go to the
            // editing service as given.
            await editing.UpdateNotesAsync(id, request.Notes, ct);
            return Results.NoContent();
        })
            .RequirePermission("sales.documents.edit-issued");
        // Removing a document goes through the cancelling service, with a preview of what it does first.
        endpoints.MapGet("/documents/{id:guid}/delete-preview", static async (Guid id, ClaimsPrincipal user,
                SalesDocumentCancelling cancelling, CancellationToken ct) => await cancelling.PreviewAsync(id, user, ct))
            .RequirePermission("sales.orders.view");
        // This is a POST rather than a DELETE because it carries a request body. The route asks
        // only for view permission, and the signed-in user is handed to the cancelling service
        // with the request.
        endpoints.MapPost("/documents/{id:guid}/delete", static async (Guid id, DeleteRequest request, ClaimsPrincipal user,
                SalesDocumentCancelling cancelling, CancellationToken ct) => await cancelling.RemoveAsync(id, request, user, ct))
            .RequirePermission("sales.orders.view");
        endpoints.MapGet("/documents/{id:guid}/history", static async (Guid id, SalesDocumentEditing editing, CancellationToken ct)
                => await editing.HistoryAsync(id, ct))
            .RequirePermission("sales.orders.view");

        // Issued documents are not deletable (Zákon 563/2009 Z.z.); a correction is how one gets changed.
        endpoints.MapGet("/documents/{id:guid}/correction", static async (Guid id, SalesCorrectionService corrections, CancellationToken ct)
            => await corrections.BaseAsync(id, ct)).RequirePermission("sales.orders.view");
        // Reading a correction's base needs only view permission, but posting a correction needs
        // its own permission.
        endpoints.MapPost("/documents/{id:guid}/correction", static async (Guid id, CorrectionRequest request,
                SalesCorrectionService corrections, CancellationToken ct) => await corrections.CorrectAsync(id, request, ct))
            .RequirePermission("sales.documents.correct");
        // Registering an external document uses the same permission as a correction, not the
        // issuing one.
        endpoints.MapPost("/documents/external", static async (ExternalDocumentRequest request, ExternalDocumentService external,
                CancellationToken ct) => await external.RegisterAsync(request, ct))
            .WithValidation<ExternalDocumentRequest>()
            .RequirePermission("sales.documents.correct");

        // The document flags as they apply to the current user.
        endpoints.MapGet("/documents/flags", static (DocumentFlagRegistry flags) => flags.ForUser())
            .RequirePermission("sales.orders.view");

        // The default calculation settings.
        endpoints.MapGet("/calculation", static async (SalesCalculation calculation, CancellationToken ct)
            => await calculation.DefaultsAsync(ct)).RequirePermission("sales.orders.view");

        MapDrafts(endpoints.MapGroup("/drafts"));

        // The direct sale: drafted and issued in one go.
        endpoints.MapPost("/documents", static async (DirectSaleRequest request, DirectSaleService service,
            SalesLineRules rules, CancellationToken ct) =>
        {
            // The line rules are checked before anything is issued, so a request they reject
            // creates no document.
            await rules.EnsureAllowedAsync(request, null, ct);
            // The answer is 200 with the new document's id, not 201 with a location.
            return Results.Ok(new CreatedResponse((await service.IssueAsync(request, ct)).Id));
        }).WithValidation<DirectSaleRequest>().RequirePermission("sales.documents.issue");

        MapPayments(endpoints);
    }
}
