/*
 * Maps the signed-in user's dashboard route and an admin group, gated by core.dashboard.manage,
 * for listing, creating, updating, deleting and importing dashboards. All of the work is delegated
 * to DashboardService. The caller's identity comes from the "sub" claim. The user route also
 * resolves effective permissions from the caller's "role" claims and passes a localized label for
 * the factory dashboard source.
 */
using System.Security.Claims;
using PrileNix.Contracts.Dashboard;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Dashboard;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Api.Endpoints;

public static class DashboardEndpoints
{
    /// <summary>Эндпоинты пользовательских дашбордов: свой дашборд — по логину; конструктор и импорт — только с core.dashboard.manage.</summary>
    public static void MapDashboardEndpoints(this IEndpointRouteBuilder api)
    {
        api.MapGet("/dashboard", async (ClaimsPrincipal principal, PermissionService permissions, DashboardService dashboards, Microsoft.Extensions.Localization.IStringLocalizer localizer, CancellationToken ct) =>
        {
            var userId = UserId(principal);
            // Every "role" claim value is passed, so a user with several roles gets the
            // permissions returned for all of them together.
            var effective = await permissions.GetForRolesAsync(principal.FindAll("role").Select(c => c.Value), ct);
            // The localized text for key Dashboard.Source.Factory is handed to the service.
            return await dashboards.GetForUserAsync(userId, effective, localizer["Dashboard.Source.Factory"], ct);
        }).WithTags("Dashboard").RequireAuthorization();

        var admin = api.MapGroup("/admin/dashboard").WithTags("Dashboard").RequirePermission("core.dashboard.manage");
        admin.MapGet("/", async (DashboardService dashboards, CancellationToken ct) => await dashboards.GetAdminAsync(ct));
        // The creator and the updater are taken from the token, not from the request body.
        admin.MapPost("/", async (SaveDashboardRequest request, ClaimsPrincipal principal, DashboardService dashboards, CancellationToken ct) =>
            await dashboards.CreateAsync(request, UserId(principal), ct));
        admin.MapPut("/{id:guid}", async (Guid id, SaveDashboardRequest request, ClaimsPrincipal principal, DashboardService dashboards, CancellationToken ct) =>
            await dashboards.UpdateAsync(id, request, UserId(principal), ct));
        admin.MapDelete("/{id:guid}", async (Guid id, DashboardService dashboards, CancellationToken ct) => { await dashboards.DeleteAsync(id, ct); return Results.NoContent(); });
        // Import is called synchronously, with no cancellation token and no user id.
        admin.MapPost("/import", (DashboardExport export, DashboardService dashboards) => dashboards.Import(export));
    }

    /// <summary>
    /// Guid.Parse throws when the "sub" claim is absent or is not a GUID.
    /// </summary>
    private static Guid UserId(ClaimsPrincipal principal) => Guid.Parse(principal.FindFirstValue("sub")!);
}
