/*
 * Maps the notification admin API under /admin/notifications, and every route requires
 * core.notifications.manage through the group. Each handler only binds route, query and body
 * values and passes them to NotificationAdminService. Retry, cancel, template save and template
 * reset answer 204 with no body. A test send answers 200 with the new id wrapped in
 * CreatedResponse.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Notifications;
using PrileNix.Infrastructure.Operations;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// The notification queue: inspect what went out, where it stuck and why, author
/// the templates, and retry or cancel what did not make it.
/// </summary>
public static class NotificationEndpoints
{
    public static void MapNotificationEndpoints(this IEndpointRouteBuilder api)
    {
        // Because the permission is set on the group, a route added to group later inherits it
        // without further setup.
        var group = api.MapGroup("/admin/notifications")
            .WithTags("Notifications")
            .RequirePermission("core.notifications.manage");

        // When skip or take is absent it becomes 0 or 50. Values the caller supplies pass through
        // unchanged.
        group.MapGet("/", async (
            NotificationStatus? status, string? search, int? skip, int? take,
            NotificationAdminService service, CancellationToken ct) =>
            await service.GetAsync(status, search, skip ?? 0, take ?? 50, ct));

        // Returns the service's Channels value directly, with no await or cancellation token.
        group.MapGet("/channels", (NotificationAdminService service) => service.Channels);

        // The guid constraint stops malformed ids from matching this route, so they never reach
        // RetryAsync or CancelAsync.
        group.MapPost("/{id:guid}/retry", async (
            Guid id, NotificationAdminService service, CancellationToken ct) =>
        {
            await service.RetryAsync(id, ct);
            return Results.NoContent();
        });

        group.MapPost("/{id:guid}/cancel", async (
            Guid id, NotificationAdminService service, CancellationToken ct) =>
        {
            await service.CancelAsync(id, ct);
            return Results.NoContent();
        });

        // The status is 200, not 201, even though the body is a CreatedResponse holding whatever
        // SendTestAsync returns.
        group.MapPost("/test", async (
            TestNotificationRequest request, NotificationAdminService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.SendTestAsync(request, ct))));

        group.MapGet("/templates/{language}", async (
            string language, NotificationAdminService service, CancellationToken ct) =>
            await service.GetTemplatesAsync(language, ct));

        // The template key and language come from the route, and the content comes from the
        // request body.
        group.MapPut("/templates/{key}/{language}", async (
            string key, string language, SaveNotificationTemplateRequest request,
            NotificationAdminService service, CancellationToken ct) =>
        {
            await service.SaveTemplateAsync(key, language, request, ct);
            return Results.NoContent();
        });

        // Reset, not delete: the built-in keeps working, only the shop's own copy goes.
        group.MapDelete("/templates/{key}/{language}", async (
            string key, string language, NotificationAdminService service, CancellationToken ct) =>
        {
            await service.ResetTemplateAsync(key, language, ct);
            return Results.NoContent();
        });
    }
}
