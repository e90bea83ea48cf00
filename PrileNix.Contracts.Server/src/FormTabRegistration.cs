namespace PrileNix.Contracts.Server;

/// <summary>A top-level tab of a <see cref="FormRegistration"/>.</summary>
public sealed record FormTabRegistration(string Key, string LabelKey);
