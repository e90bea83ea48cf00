namespace PrileNix.Contracts.Portal;

/// <summary>
/// A portal session as the portal sees it: just enough to label what's shown and
/// to sign out.
/// </summary>
public sealed record PortalSession(
    string Token,
    DateTimeOffset ExpiresAt,
    string CustomerName,
    string Email);
