namespace PrileNix.Contracts.Server;

/// <summary>One search result: what it is, a line about it, and the application path that opens it.</summary>
public sealed record SearchHit(string Title, string? Subtitle, string Link);
