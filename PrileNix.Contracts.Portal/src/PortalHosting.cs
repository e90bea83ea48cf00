using Microsoft.AspNetCore.Components;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// The wiring a host supplies to the portal: a login page to send people to,
/// where to refresh a session's expiry, and where to end every session at once.
/// </summary>
/// <param name="LoginPage">Send someone here to sign in.</param>
/// <param name="RefreshEndpoint">POST with the token to extend its expiry.</param>
/// <param name="SignOutEverywhereEndpoint">POST with the token to end every session.</param>
public sealed record PortalAuthOptions(
    string LoginPage,
    string RefreshEndpoint,
    string SignOutEverywhereEndpoint);

/// <summary>
/// What the portal is called and where it sits under the site's base path.
/// </summary>
public sealed record PortalAppInfo(string Id, string BasePath)
{
    /// <summary>The portal's app id.</summary>
    public const string PortalId = "portal";

    /// <summary>
    /// True only for an Id of exactly "portal". The comparison is ordinal and case-sensitive, so
    /// "Portal" does not match.
    /// </summary>
    public bool IsPortal => Id == PortalId;
}

/// <summary>
/// The keys for the portal's own text, so a host can lay a portal out without
/// duplicating its words. The defaults are the portal's.
/// </summary>
public sealed record PortalBranding(
    string TitleKey,
    string IntroKey,
    string WelcomeKey,
    string FooterKey,
    string? CssClass = null)
{
    /// <summary>
    /// One shared instance holding the portal's default keys and no CSS class. A host wanting other
    /// keys builds its own record.
    /// </summary>
    public static PortalBranding Portal { get; } = new(
        "Portal.Title",
        "Portal.Intro",
        "Portal.Welcome",
        "Portal.Footer");
}
