namespace PrileNix.Sales.Contracts;

/// <summary>Exchanges a portal login link token for a session.</summary>
public sealed class PortalSessionRequest
{
    /// <summary>
    /// An omitted token stays an empty string, not null.
    /// </summary>
    public string Token { get; set; } = "";
}
