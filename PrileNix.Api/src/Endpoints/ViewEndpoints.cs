using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Forms;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Custom layouts (T03.8). A signed-in user manages their own <c>/mine</c> overrides; the
/// <c>/admin/*</c> surface controls the company default and administers custom fields.
/// </summary>
public static class ViewEndpoints
{
    /// <summary>
    /// Registers every layout, UI-state and custom-field route. Each group or route sets its own
    /// authorization, and the user id always comes from the token, never from the route.
    /// </summary>
    public static void MapViewEndpoints(this IEndpointRouteBuilder api)
    {
        // The effective layout any signed-in user renders — baked default merged with
        // the company default then the personal override, with the user's own field ACL applied.
        api.MapGet("/views/{key}", async (string key, ClaimsPrincipal principal, ViewService views, CancellationToken ct) =>
                await views.GetForUserAsync(key, UserId(principal), ct))
            .WithTags("Views")
            .RequireAuthorization();

        // Every registered form — what the builder lists. Needs the customize permission.
        api.MapGet("/views", (ViewService views) => views.Forms)
            .WithTags("Views")
            .RequirePermission("core.views.customize");

        // The caller's own personal layouts.
        var mine = api.MapGroup("/views/{key}/mine")
            .WithTags("Views")
            .RequirePermission("core.views.customize");

        // The user id comes from the "sub" claim, so this group only ever reaches the caller's own
        // overrides.
        mine.MapGet("/", async (string key, ClaimsPrincipal principal, ViewService views, CancellationToken ct) =>
            await views.GetMineAsync(key, UserId(principal), ct));
        mine.MapPut("/", async (string key, ViewLayout layout, ClaimsPrincipal principal, ViewService views, CancellationToken ct) =>
            await views.SaveMineAsync(key, layout, UserId(principal), ct));
        mine.MapDelete("/", async (string key, ClaimsPrincipal principal, ViewService views, CancellationToken ct) =>
        {
            await views.DeleteMineAsync(key, UserId(principal), ct);
            return Results.NoContent();
        });

        // Presentation state that needs to cross devices — a user's table state, filters and the
        // sidebar. Stored as an opaque object under a form-like key. T03.23.
        var uiState = api.MapGroup("/ui-state").WithTags("Views").RequireAuthorization();
        // Returns every state entry saved for the caller, not one key.
        uiState.MapGet("/", async (ClaimsPrincipal principal, UiStateService service, CancellationToken ct) =>
            await service.GetAsync(UserId(principal), ct));
        uiState.MapPut("/{key}", async (string key, SaveUiStateRequest request, ClaimsPrincipal principal, UiStateService service, CancellationToken ct) =>
        {
            await service.SetAsync(UserId(principal), key, request.Value, ct);
            return Results.NoContent();
        });
        // Neither key nor prefix is in the route template, so both bind from the query string. The
        // key is required and the prefix is optional.
        uiState.MapDelete("/", async (string key, string? prefix, ClaimsPrincipal principal, UiStateService service, CancellationToken ct) =>
        {
            await service.RemoveAsync(UserId(principal), key, prefix, ct);
            return Results.NoContent();
        });

        // The whole-account (company) default — the shared base, after the baked form
        // and before each user's own override. Editing it is a manage operation.
        uiState.MapPut("/company/{key}", async (string key, SaveUiStateRequest request, UiStateService service, CancellationToken ct) =>
        {
            // A null user id is how the service addresses the company default rather than a user.
            // This route also needs the group's sign-in on top of the manage permission.
            await service.SetAsync(null, key, request.Value, ct);
            return Results.NoContent();
        }).RequirePermission("core.views.manage");

        // Clear one company default setting.
        uiState.MapDelete("/company", async (string key, UiStateService service, CancellationToken ct) =>
        {
            // A null prefix clears only this exact key. This route offers no prefix-wide removal
            // for the company default.
            await service.RemoveAsync(null, key, null, ct);
            return Results.NoContent();
        }).RequirePermission("core.views.manage");

        // Administration — the company default. Editing or clearing it needs the manage grant.
        var admin = api.MapGroup("/admin/views")
            .WithTags("Views")
            .RequirePermission("core.views.manage");

        // Returns the same list as GET /views, but behind the manage grant instead of customize.
        admin.MapGet("/", (ViewService views) => views.Forms);
        admin.MapGet("/{key}", async (string key, ViewService views, CancellationToken ct) =>
            await views.GetAdminAsync(key, ct));
        // "company" maps to the null scope. Any other value must parse as a group id, otherwise
        // the request ends in a NotFoundException for UserGroup.
        admin.MapPut("/{key}/{scope}", async (string key, string scope, ViewLayout layout, ClaimsPrincipal principal, ViewService views, CancellationToken ct) =>
            await views.SaveAsync(key, Scope(scope), layout, UserId(principal), ct));
        admin.MapDelete("/{key}/{scope}", async (string key, string scope, ViewService views, CancellationToken ct) =>
        {
            // Uses the same scope rule as the save route, and the caller's id is not passed here.
            await views.DeleteAsync(key, Scope(scope), ct);
            return Results.NoContent();
        });
        // Exchange: import an exported layout into the company default (P32).
        admin.MapPost("/{key}/import", async (string key, ViewExport export, ViewService views, CancellationToken ct) =>
            await views.ImportAsync(key, export, ct));

        // Administration — custom fields. This is the type description backing the builder.
        var fields = api.MapGroup("/admin/custom-fields")
            .WithTags("Views")
            .RequirePermission("core.views.manage");

        fields.MapGet("/", (CustomFieldService service) => service.Entities);
        fields.MapGet("/{entityKey}", async (string entityKey, CustomFieldService service, CancellationToken ct) =>
        {
            // Checks the entity key before the lookup, so an unknown entity is rejected rather
            // than queried.
            service.RequireEntity(entityKey);
            // The admin list holds inactive fields too, so they can be edited and switched on
            // again, as does the render description below.
            return await service.GetAsync(entityKey, activeOnly: false, ct);
        });
        fields.MapPost("/{entityKey}", async (string entityKey, SaveCustomFieldRequest request, CustomFieldService service, CancellationToken ct) =>
            await service.CreateAsync(entityKey, request, ct));
        fields.MapPut("/{entityKey}/{id:guid}", async (string entityKey, Guid id, SaveCustomFieldRequest request, CustomFieldService service, CancellationToken ct) =>
            await service.UpdateAsync(id, request, ct));

        // The custom field description any signed-in user renders against.
        api.MapGet("/custom-fields/{entityKey}", async (string entityKey, CustomFieldService service, CancellationToken ct) =>
            {
                service.RequireEntity(entityKey);
                return await service.GetAsync(entityKey, activeOnly: false, ct);
            })
            .WithTags("Views")
            .RequireAuthorization();
    }

    /// <summary><c>company</c> as the null scope, any other value as the group id.</summary>
    private static Guid? Scope(string scope) =>
        scope == "company" ? null : Guid.TryParse(scope, out var id) ? id : throw new NotFoundException(nameof(UserGroup), scope);

    /// <summary>The signed-in subject; the auth middleware has already rejected anyone without one.</summary>
    private static Guid UserId(ClaimsPrincipal principal) =>
        Guid.Parse(principal.FindFirstValue("sub")!);
}
