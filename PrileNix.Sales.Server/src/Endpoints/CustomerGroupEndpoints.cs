/*
 * Exposes customer group routes on a route group supplied by the caller. Listing, create, update,
 * delete and assign go through CustomerGroupService. The options route instead queries
 * SalesDbContext without tracking and keeps only active groups, ordered by Code. After loading, it
 * builds one FormOptionDto per group whose only label key is "en": for example, Code "R1" and Name
 * "Retail" give "R1 – Retail". Reads need Permissions.OrdersView, and group changes need the
 * "sales.customergroups.manage" permission string.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Endpoints;

internal static class CustomerGroupEndpoints
{
    public static void MapCustomerGroupEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/", (CustomerGroupService service, CancellationToken ct)
                => service.ListAsync(ct))
            .RequirePermission(Permissions.OrdersView);

        // Справочные варианты «группа» для выпадающих списков.
        group.MapGet("/options", async (SalesDbContext db, CancellationToken ct) =>
            (await db.CustomerGroups.AsNoTracking().Where(g => g.IsActive).OrderBy(g => g.Code)
                    .ToListAsync(ct))
                .Select(g => new FormOptionDto(g.Id.ToString(), null,
                    new Dictionary<string, string> { ["en"] = $"{g.Code} – {g.Name}" }))
                .ToList()
        ).RequirePermission(Permissions.OrdersView);

        // Answers 200 with CreateAsync's value wrapped in CreatedResponse rather than 201. This
        // route and the update route both attach the SaveCustomerGroupRequest validation filter.
        group.MapPost("/", async (SaveCustomerGroupRequest request, CustomerGroupService service, CancellationToken ct)
                => Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
            .WithValidation<SaveCustomerGroupRequest>()
            .RequirePermission("sales.customergroups.manage");

        // The guid route constraint means a non-guid id matches no route here, so the handler
        // receives an already parsed Guid.
        group.MapPut("/{id:guid}", async (Guid id, SaveCustomerGroupRequest request, CustomerGroupService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        })
            .WithValidation<SaveCustomerGroupRequest>()
            .RequirePermission("sales.customergroups.manage");

        group.MapDelete("/{id:guid}", async (Guid id, CustomerGroupService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("sales.customergroups.manage");

        // Assigning is gated by Permissions.CustomersManage instead of the group management
        // permission and has no validation filter. AssignAsync's result is returned as the 200
        // body.
        group.MapPost("/assign", async (AssignCustomerGroupRequest request, CustomerGroupService service, CancellationToken ct)
                => Results.Ok(await service.AssignAsync(request, ct)))
            .RequirePermission(Permissions.CustomersManage);
    }
}
