/*
 * Exposes authenticated HTTP routes to list, read and save plugin settings and to set or clear
 * single plugin secrets. Each handler first turns the caller's role claims into a permission set
 * through PermissionService, then hands that set with the route values to PluginSettingsService,
 * which does the work. Clearing a secret reuses the save path with a null value.
 */
using System.Security.Claims;
using PrileNix.Contracts.Settings;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Settings;

namespace PrileNix.Api.Endpoints;

public static class PluginSettingsEndpoints
{
    public static void MapPluginSettingsEndpoints(this IEndpointRouteBuilder api)
    {
        // RequireAuthorization on the group covers all five routes, so no handler runs for an
        // unauthenticated caller.
        var group = api.MapGroup("/plugin-settings").WithTags("Plugin settings").RequireAuthorization();
        group.MapGet("/", async (ClaimsPrincipal principal, PermissionService permissions, PluginSettingsService settings, CancellationToken ct) =>
            await settings.ListAsync(await PermissionsAsync(principal, permissions, ct), ct));
        group.MapGet("/{key}", async (string key, ClaimsPrincipal principal, PermissionService permissions, PluginSettingsService settings, CancellationToken ct) =>
            await settings.GetAsync(key, await PermissionsAsync(principal, permissions, ct), ct));
        group.MapPut("/{key}", async (string key, SavePluginSettingsRequest request, ClaimsPrincipal principal, PermissionService permissions, PluginSettingsService settings, CancellationToken ct) =>
            await settings.SaveAsync(key, request, await PermissionsAsync(principal, permissions, ct), ct));
        // Plugin key and secret name come from the route; only the secret's value is read from the
        // body.
        group.MapPut("/{key}/secrets/{secret}", async (string key, string secret, SavePluginSecretRequest request, ClaimsPrincipal principal, PermissionService permissions, PluginSettingsService settings, CancellationToken ct) =>
            await settings.SaveSecretAsync(key, secret, request.Value, await PermissionsAsync(principal, permissions, ct), ct));
        group.MapDelete("/{key}/secrets/{secret}", async (string key, string secret, ClaimsPrincipal principal, PermissionService permissions, PluginSettingsService settings, CancellationToken ct) =>
            await settings.SaveSecretAsync(key, secret, null, await PermissionsAsync(principal, permissions, ct), ct));
    }

    /// <summary>
    /// Takes the value of every claim typed exactly "role" and recomputes the set on each request;
    /// a caller with no such claims passes an empty sequence.
    /// </summary>
    private static Task<IReadOnlySet<string>> PermissionsAsync(ClaimsPrincipal principal, PermissionService permissions, CancellationToken ct)
        => permissions.GetForRolesAsync(principal.FindAll("role").Select(c => c.Value), ct);
}
