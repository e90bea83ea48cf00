using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Operations;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// The background-operations list: every process the API is running on someone's
/// behalf, the caller's own and nobody else's.
/// </summary>
public static class OperationEndpoints
{
    public static void MapOperationEndpoints(this IEndpointRouteBuilder api)
    {
        var group = api.MapGroup("/operations").WithTags("Operations").RequireAuthorization();

        // The empty pattern matches /operations itself, with no trailing segment.
        group.MapGet("", (OperationRegistry registry, ICurrentDatabase database, ICurrentUser user) =>
        {
            // A caller with no user id gets an empty list, not an error.
            if (user.UserId is not { } userId)
                return (IReadOnlyList<OperationDto>)[];
            // The list is limited to the current database and this user, so another user's
            // operations never show.
            return registry.Of(database.Key, userId);
        });

        // Removing the entry does not stop the work behind it. Cancellation is a
        // separate, explicit request — a misclick must not kill an export — so this
        // only takes the operation off the user's list.
        group.MapDelete("/{id:guid}", async (
            Guid id, OperationRegistry registry, IOperationBroadcaster broadcaster, ICurrentDatabase database, ICurrentUser user) =>
        {
            // Only a successful Dismiss is broadcast. An unknown id or someone else's still gets
            // 204, so repeating the call does no harm.
            if (user.UserId is { } userId && registry.Dismiss(database.Key, userId, id))
                await broadcaster.RemovedAsync(database.Key, userId, id);

            return Results.NoContent();
        });
    }
}

/// <summary>
/// Carries operation progress to the one user who started it. Connecting joins the
/// caller's own group — there is no way to subscribe to someone else's.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
public sealed class OperationsHub(PrileNix.Infrastructure.Persistence.DatabaseCatalog databases) : Hub
{
    /// <summary>
    /// The group name includes the database key, so the same user id in two databases gets separate
    /// groups. The hub and both senders must build names only through this method.
    /// </summary>
    public static string GroupOf(string database, Guid userId) => $"op:{database}:{userId:N}";

    public override async Task OnConnectedAsync()
    {
        // A connection without a parsable sub claim is dropped, because it has no group to join.
        if (!Guid.TryParse(Context.User?.FindFirst("sub")?.Value, out var userId))
        {
            Context.Abort();
            return;
        }

        // Without a db claim, the default database is used. It must match the key the senders use,
        // or messages never arrive.
        var database = Context.User?.FindFirst("db")?.Value ?? databases.Default.Key;
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(database, userId));
        await base.OnConnectedAsync();
    }
}

public sealed class HubOperationBroadcaster(IHubContext<OperationsHub> hub) : IOperationBroadcaster
{
    /// <summary>
    /// The client listens for "OperationChanged" and "OperationRemoved" by these exact names.
    /// </summary>
    public Task ChangedAsync(string database, Guid userId, OperationDto operation) =>
        hub.Clients.Group(OperationsHub.GroupOf(database, userId)).SendAsync("OperationChanged", operation);

    public Task RemovedAsync(string database, Guid userId, Guid operationId) =>
        hub.Clients.Group(OperationsHub.GroupOf(database, userId)).SendAsync("OperationRemoved", operationId);
}

public sealed class HubUserNotices(
    IHubContext<OperationsHub> hub, ICurrentDatabase database, TimeProvider clock) : IUserNotices
{
    public Task SendAsync(IReadOnlyCollection<Guid> userIds, UserNotice notice, CancellationToken cancellationToken = default)
    {
        // No recipients means nothing is sent.
        if (userIds.Count == 0)
            return Task.CompletedTask;

        // The id and time are made once, so every recipient sees the same notice id and timestamp.
        var message = new UserNoticeDto(
            Guid.NewGuid(), notice.Source, notice.TitleKey, notice.TitleArgs, notice.TextKey, notice.TextArgs ?? [],
            notice.Link, clock.GetUtcNow());

        // One message for everyone — every connection of every recipient alike, so a
        // user with the menu open in two tabs hears it in both.
        var groups = userIds.Select(u => OperationsHub.GroupOf(database.Key, u)).ToList();
        return hub.Clients.Groups(groups).SendAsync("UserNotice", message, cancellationToken);
    }
}
