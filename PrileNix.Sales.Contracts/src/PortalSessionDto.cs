namespace PrileNix.Sales.Contracts;

/// <summary>A started portal session.</summary>
public sealed record PortalSessionDto(string Token, DateTimeOffset ExpiresAt, string CustomerName, string Email);
