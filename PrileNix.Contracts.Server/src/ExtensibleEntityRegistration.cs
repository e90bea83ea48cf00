namespace PrileNix.Contracts.Server;

/// <summary>An extensible entity type registered by a module.</summary>
public sealed record ExtensibleEntityRegistration(string Key, string LabelKey);
