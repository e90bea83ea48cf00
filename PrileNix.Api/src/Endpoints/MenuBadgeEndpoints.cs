using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Server;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// The menu's counters, one call for the whole menu: each plugin reports its inbox
/// size and the shell draws the sum. The shell keeps no list of pages to count —
/// nobody wants to touch core when a plugin arrives.
/// </summary>
public static class MenuBadgeEndpoints
{
    public static void MapMenuBadgeEndpoints(this IEndpointRouteBuilder api) =>
        api.MapGet("/menu/badges", async (
                ClaimsPrincipal user,
                IEnumerable<IMenuBadgeSource> sources,
                IPluginAvailability plugins,
                ILoggerFactory logs,
                CancellationToken ct) =>
            {
                // Several sources may share one Href. Their counts add up under one ordinal,
                // case-sensitive key.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var source in sources)
                {
                    // A source whose plugin is unavailable is skipped before any permission check
                    // or count call.
                    if (!plugins.IsAvailable(source))
                        continue;
                    // A null Permission means any signed-in user sees the badge.
                    if (source.Permission != null && !user.HasClaim("permission", source.Permission))
                        continue;

                    try
                    {
                        var count = await source.CountAsync(user, ct);
                        // Zero or negative counts add no key, so the shell only gets hrefs that
                        // have something to show.
                        if (count > 0)
                            counts[source.Href] = counts.GetValueOrDefault(source.Href) + count;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One plugin's count failing must not blank the whole menu —
                        // its badge just reads zero until it recovers.
                        logs.CreateLogger(typeof(MenuBadgeEndpoints))
                            .LogWarning(ex, "Menu badge {Href} of {Source} failed", source.Href, source.GetType().Name);
                    }
                }

                // If nothing counts, this returns an empty object rather than an error.
                return counts;
            })
            .RequireAuthorization()
            .WithTags("Menu");
}
