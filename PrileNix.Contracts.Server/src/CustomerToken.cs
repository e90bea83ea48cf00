namespace PrileNix.Contracts.Server;

/// <summary>A customer's token and when it expires.</summary>
public sealed record CustomerToken(string Token, DateTimeOffset ExpiresAt);
