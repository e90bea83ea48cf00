using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;

namespace PrileNix.Api.Endpoints;

public static class FileEndpoints
{
    public static void MapFileEndpoints(this IEndpointRouteBuilder api)
    {
        // Permanent public assets: a file name carries a 64-hex content hash, so its
        // bytes never change -- the URL is content-addressed and cached forever.
        api.MapGet("/files/public/{name}", async (string name, IFileStore files, HttpContext http, CancellationToken ct) =>
        {
            var stream = await files.OpenAsync(name, FileVisibility.Public, ct);
            if (stream is null)
            {
                return Results.NotFound();
            }

            // One year in seconds is 365 × 86,400 = 31,536,000. Immutable holds only because a
            // name's bytes never change.
            http.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            http.Response.Headers.XContentTypeOptions = "nosniff";

            // The first 64 hex digits of the name ARE the content hash, and so the ETag.
            return Results.Stream(
                stream,
                ContentTypes[name[(name.LastIndexOf('.') + 1)..]],
                entityTag: new("\"" + name[..64] + "\""));
        }).AllowAnonymous().WithTags("Files");

        // The neutral languages a user can pick: the code and its own name
        // (independent of the replying culture). Short codes are language-wide tags
        // only; regional ones are not listed.
        api.MapGet("/languages", () => _languages ??= Languages())
        .RequireAuthorization().WithTags("Files");
    }

    /// <summary>
    /// Neutral cultures whose name has two or three letters and passes IsLanguageCode, minus "pl".
    /// Duplicate codes keep the first, and the ordinal sort keeps the order the same in every
    /// current culture.
    /// </summary>
    private static List<LanguageDto> Languages() =>
        System.Globalization.CultureInfo.GetCultures(
                System.Globalization.CultureTypes.NeutralCultures)
            .Where(c => c.Name.Length is 2 or 3
                && ContentTranslations.IsLanguageCode(c.Name)
                && c.Name != "pl")
            .Select(c => new LanguageDto(c.Name, Capitalize(c.NativeName, c)))
            .GroupBy(l => l.Code).Select(g => g.First()).OrderBy(l => l.Code, StringComparer.Ordinal).ToList();

    // Upper-cases the first letter of the name by the culture's own rules.
    private static string Capitalize(string name, System.Globalization.CultureInfo culture)
    {
        // An empty native name returns as is, since name[0] would throw.
        if (name.Length == 0)
        {
            return name;
        }

        // Casing is culture-aware, so under Turkish rules a leading 'i' becomes 'İ'.
        char upper = char.ToUpper(name[0], culture);
        return $"{upper}{name[1..]}";
    }

    // The caption list never changes: built once, the cultures enumerated once. Benign
    // first-request race, so atomicity is not needed
    private static IReadOnlyList<LanguageDto>? _languages;

    /// <summary>
    /// Keys are lower-case and the default comparer is ordinal and case-sensitive, so a ".PNG"
    /// extension finds no entry.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new()
    {
        ["webp"] = "image/webp",
        ["png"] = "image/png",
        ["jpg"] = "image/jpeg",
        ["pdf"] = "application/pdf",
    };
}
