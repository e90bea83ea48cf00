using PrileNix.Contracts.Plugins;

namespace PrileNix.Sales.Contracts;

/// <summary>Checks of deep-link return paths for the portal login: either a public page under `/public/` or `/{appId}/...` for a well-formed portal app id, at most 200 chars, with no double slash, backslash, query or fragment.</summary>
public static class PortalPaths
{
    /// <param name="path">The path to validate.</param>
    public static bool IsValid(string path)
    {
        if (path.Length > 200)
        {
            return false;
        }

        // Anything outside /public/ must open with a segment PortalApps.IsValidId accepts, e.g.
        // /shop/... when shop is a valid id.
        if (!path.StartsWith("/public/", StringComparison.Ordinal)
            && PortalPaths.AppOf(path) == null)
        {
            return false;
        }

        if (path.Contains("//", StringComparison.Ordinal)
            || path.Contains('\\')
            || path.Contains('?')
            || path.Contains('#'))
        {
            return false;
        }

        return path.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '/');
    }

    /// <param name="path">The path to read the app segment from.</param>
    public static string? AppOf(string path)
    {
        if (!path.StartsWith('/'))
        {
            return null;
        }

        var end = path.IndexOf('/', 1);
        // With no slash after the first segment the result is null. "/shop" has none, while
        // "/shop/orders" gives end 5 and segment "shop".
        var segment = end < 0 ? null : path.Substring(1, end - 1);

        return segment != null && PortalApps.IsValidId(segment) ? segment : null;
    }

    /// <summary>The mounted client's account-setup path for <paramref name="returnPath" /> — `/{appId}/setup`, or `/portal/setup` when the path has no app segment.</summary>
    public static string SetupPathFor(string returnPath)
    {
        // "/shop/orders" gives "/shop/setup" when shop is a valid id, and a path without one gives
        // "/portal/setup".
        return $"/{PortalPaths.AppOf(returnPath) ?? "portal"}/setup";
    }
}
