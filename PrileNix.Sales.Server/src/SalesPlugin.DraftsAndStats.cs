/*
 * Maps minimal-API endpoints for sales drafts and sales statistics onto route groups that the
 * caller supplies. Reading drafts needs sales.orders.view, changing them needs
 * sales.documents.edit, and approving a draft into a document needs sales.documents.issue. Create
 * and update first run the request through SalesLineRules, then call DocumentDraftService. The
 * statistics endpoints read through SalesStatsService and need view permission.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;

namespace PrileNix.Sales.Server;

public sealed partial class SalesPlugin : IServerPlugin
{
    private static void MapDrafts(RouteGroupBuilder group)
    {
        group.MapGet("/", async (DocumentDraftService drafts, CancellationToken ct)
                => await drafts.ListAsync(ct))
            .RequirePermission("sales.orders.view");
        group.MapGet("/{id:guid}", async (Guid id, DocumentDraftService drafts, CancellationToken ct)
                => await drafts.GetAsync(id, ct))
            .RequirePermission("sales.orders.view");

        // שמירת טיוטה — כל ה-draft store הוא edit.
        group.MapPost("/", async (DirectSaleRequest request, DocumentDraftService drafts,
                    SalesLineRules rules, CancellationToken ct) =>
            {
                // Line rules get a null id here because no draft exists yet. They are awaited
                // before CreateAsync, so the check comes before the draft is stored.
                await rules.EnsureAllowedAsync(request, null, ct);
                var id = await drafts.CreateAsync(request, ct);
                return Results.Ok(new CreatedResponse(id));
            })
            .WithValidation<DirectSaleRequest>()
            .RequirePermission("sales.documents.edit");
        group.MapPut("/{id:guid}", async (Guid id, DirectSaleRequest request, DocumentDraftService drafts,
                    SalesLineRules rules, CancellationToken ct) =>
            {
                // Unlike create, the route id is passed so the rules can relate the request to the
                // draft being replaced.
                await rules.EnsureAllowedAsync(request, id, ct);
                await drafts.UpdateAsync(id, request, ct);
                return Results.NoContent();
            })
            .WithValidation<DirectSaleRequest>()
            .RequirePermission("sales.documents.edit");
        group.MapDelete("/{id:guid}", async (Guid id, DocumentDraftService drafts, CancellationToken ct) =>
            {
                await drafts.DeleteAsync(id, ct);
                return Results.NoContent();
            })
            .RequirePermission("sales.documents.edit");

        // אישור טיוטה → מסמך. הפעולה היחידה כאן שיוצרת מסמך —
        // לכן זו הפעולה שנדרשת כאן issue.
        group.MapPost("/{id:guid}/approve",
                async (Guid id, ApproveDraftRequest request, DocumentDraftService drafts, CancellationToken ct) =>
                {
                    // ApproveAsync returns the new document, and the response carries that
                    // document's id rather than the draft id.
                    var document = await drafts.ApproveAsync(id, request, ct);
                    return Results.Ok(new CreatedResponse(document.Id));
                })
            .RequirePermission("sales.documents.issue");
    }

    private static void MapStats(RouteGroupBuilder group)
    {
        // The two POST statistics endpoints take their filters in the request body and opt out of
        // the transaction with WithoutTransaction.
        group.MapPost("/sales", async (SalesStatsRequest request, SalesStatsService stats, CancellationToken ct)
                => await stats.GetSalesAsync(request, ct))
            .WithoutTransaction()
            .RequirePermission("sales.orders.view");
        group.MapPost("/ranking", async (SalesRankingRequest request, SalesStatsService stats, CancellationToken ct)
                => await stats.GetRankingAsync(request, ct))
            .WithoutTransaction()
            .RequirePermission("sales.orders.view");
        // When the query string omits period, "last-30-days" is used. A missing warehouseId stays
        // null. This endpoint does not call WithoutTransaction, unlike the two above.
        group.MapGet("/orders-by-status",
                async (string? period, Guid? warehouseId, SalesStatsService stats, CancellationToken ct)
                    => await stats.GetOrdersByStatusAsync(period ?? "last-30-days", warehouseId, ct))
            .RequirePermission("sales.orders.view");
    }
}
