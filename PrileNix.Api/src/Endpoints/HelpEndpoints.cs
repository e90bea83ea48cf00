using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Infrastructure.Changelog;
using PrileNix.Infrastructure.Help;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Roles come only from claims typed literally "role", so claims under ClaimTypes.Role add no
/// permissions. Search returns an empty list when q is missing or outside 2 to 100 characters, and
/// then loads no permissions.
/// </summary>
public static class HelpEndpoints
{
    // Help surface. The catalog prunes the content to the principal's permissions, so
    // the handler decides nothing. Language: the request culture is already resolved;
    // here we only READ the resolved culture.
    public static void MapHelpEndpoints(this IEndpointRouteBuilder api)
    {
        // Authorization covers the whole group, and the image route alone opts out.
        var help = api.MapGroup("/help").WithTags("Help").RequireAuthorization();

        // ToC-per-role: each section/chapter pre-trimmed to the principal's permission
        // set.
        help.MapGet("/", async (ClaimsPrincipal principal, PermissionService permissions,
                HelpCatalog help, CancellationToken ct)
            => help.Toc(Language(), await PermissionsOf(principal, permissions, ct)));

        // Nonexistent AND unauthorized chapters are INDISTINGUISHABLE (404), so
        // docs-as-index never reveals a chapter's existence.
        help.MapGet("/chapters/{key}", async Task<IResult> (string key, ClaimsPrincipal principal,
                PermissionService permissions, HelpCatalog help, CancellationToken ct)
            => help.Get(key, Language(), await PermissionsOf(principal, permissions, ct))
                is { } chapter
                ? Results.Ok(chapter)
                : Results.NotFound());

        // Search over the SAME role-pruned candidate set as /help, so search can never
        // reveal unauthorized chapters.
        help.MapGet("/search", async (string? q, ClaimsPrincipal principal,
                PermissionService permissions, HelpCatalog help, CancellationToken ct)
            => q is { Length: >= 2 and <= 100 }
                ? help.Search(q, Language(), await PermissionsOf(principal, permissions, ct))
                : []);

        // The product changelog.
        help.MapGet("/changelog", ChangelogDto (ChangelogCatalog changelog) => changelog.Get());

        // Only Help's OWN images are served: a name like "../secrets.txt" never
        // matches a catalog key.
        help.MapGet("/images/{name}", IResult (string name, HelpCatalog help, HttpContext http) =>
        {
            // Images are looked up by name alone, with no permission set, so any caller can get
            // any catalog image. Unknown names give 404.
            if (help.Image(name) is not { } image)
            {
                return Results.NotFound();
            }

            var (stream, contentType) = image;
            // One hour (3600 s) with no ETag, so clients fetch again after expiry, unlike the
            // year-long public files.
            http.Response.Headers.CacheControl = "public, max-age=3600";
            return Results.Stream(stream, contentType);
        }).AllowAnonymous();
    }

    // The resolved UI culture may be `en-GB` or plain `en`: one TWO-LETTER language
    // tag at the boundary
    private static string Language() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    // The principal's permissions, from its role claims
    private static async Task<IReadOnlySet<string>> PermissionsOf(
            ClaimsPrincipal principal, PermissionService permissions, CancellationToken ct)
        => await permissions.GetForRolesAsync(
            principal.FindAll("role").Select(c => c.Value), ct);
}
