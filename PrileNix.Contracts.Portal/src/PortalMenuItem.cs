namespace PrileNix.Contracts.Portal;

/// <summary>
/// An entry the portal is willing to surface in its nav.
/// </summary>
/// <param name="LabelKey">The nav label's localization key.</param>
/// <param name="Href">Where the link goes.</param>
/// <param name="Order">Position among the other entries.</param>
/// <param name="SignedInOnly">Hidden while signed out.</param>
public sealed record PortalMenuItem(
    string LabelKey,
    string Href,
    int Order,
    bool SignedInOnly = true);
