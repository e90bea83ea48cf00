/*
 * Maps point-of-sale routes for listing, creating and updating points, reading and replacing the
 * points bound to a given user, listing binding candidates, and a /mine route for the caller. Most
 * routes delegate to PointOfSaleService. The /users route reads IUserDirectory, keeps active
 * users, sorts them by display name with a current-culture case-insensitive comparison and
 * projects each to PointOfSaleUserDto. The /mine route has no permission requirement and passes
 * Guid.Empty to GetForUserAsync when the current user has no UserId.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;

namespace PrileNix.Sales.Server.Endpoints;

internal static class PointOfSaleEndpoints
{
    public static void MapPointOfSaleEndpoints(this RouteGroupBuilder group)
    {
        // Listing all points needs only Permissions.OrdersView, while every other permission-gated
        // route in this file needs Permissions.PointsManage.
        group.MapGet("/", async (PointOfSaleService service, CancellationToken ct)
                => await service.GetAllAsync(ct))
            .RequirePermission(Permissions.OrdersView);

        // Точки, закрепленные за текущим пользователем.
        // Не требует отдельного разрешения — выдача собственного списка.
        group.MapGet("/mine", async (PointOfSaleService service, ICurrentUser user, CancellationToken ct)
            => await service.GetForUserAsync(user.UserId ?? Guid.Empty, ct));

        // Like customer group creation, this answers 200 with CreatedResponse wrapping
        // CreateAsync's value. Create and update both attach the SavePointOfSaleRequest validation
        // filter.
        group.MapPost("/", async (SavePointOfSaleRequest request, PointOfSaleService service, CancellationToken ct)
                => Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
            .WithValidation<SavePointOfSaleRequest>()
            .RequirePermission(Permissions.PointsManage);

        group.MapPut("/{id:guid}", async (Guid id, SavePointOfSaleRequest request, PointOfSaleService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        })
            .WithValidation<SavePointOfSaleRequest>()
            .RequirePermission(Permissions.PointsManage);

        // Точки, привязанные к пользователю.
        group.MapGet("/of-user/{userId:guid}", async (Guid userId, PointOfSaleService service, CancellationToken ct)
                => await service.GetOfUserAsync(userId, ct))
            .RequirePermission(Permissions.PointsManage);

        // No validation filter is attached here, unlike the point save routes, so
        // SaveUserPointsOfSaleRequest reaches SetOfUserAsync as bound together with the route
        // userId. Success answers 204.
        group.MapPut("/of-user/{userId:guid}", async (Guid userId, SaveUserPointsOfSaleRequest request,
                PointOfSaleService service, CancellationToken ct) =>
        {
            await service.SetOfUserAsync(userId, request, ct);
            return Results.NoContent();
        })
            .RequirePermission(Permissions.PointsManage);

        // Активные пользователи — кандидаты для привязки к точкам.
        group.MapGet("/users", async (IUserDirectory users, CancellationToken ct) =>
                (await users.GetUsersAsync(ct))
                .Where(u => u.Active)
                .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(u => new PointOfSaleUserDto(u.Id, u.DisplayName))
                .ToList())
            .RequirePermission(Permissions.PointsManage);
    }
}
