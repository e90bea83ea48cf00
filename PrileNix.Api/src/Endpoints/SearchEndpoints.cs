using System.Security.Claims;
using PrileNix.Contracts.Search;
using PrileNix.Infrastructure.Search;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Üldine otsing. Tulemused filtreeritakse kasutaja rollide õiguste järgi;
/// tulemuste arvu piirab <c>limit</c> (vaikimisi 5).
/// </summary>
public static class SearchEndpoints
{
    /// <summary>Lisab <c>GET /search</c> otsinguks (autentimine nõutav, õigusi ei eeldata).</summary>
    public static void MapSearchEndpoints(this IEndpointRouteBuilder api)
    {
        api.MapGet("/search",
            async (string q, int? limit, ClaimsPrincipal principal, PermissionService permissions,
                SearchService search, CancellationToken ct) =>
            {
                // The permission set is the union over all "role" claims. A user with no role
                // claims gets the set for an empty role list.
                var permissionSet = await permissions.GetForRolesAsync(
                    principal.FindAll("role").Select(c => c.Value), ct);
                // A missing limit becomes 5. Any other value is passed on unchanged.
                return await search.SearchAsync(q, limit ?? 5, permissionSet, ct);
            })
            .RequireAuthorization()
            .WithTags("Search");
    }
}
