namespace PrileNix.Contracts.Api;

/// <summary>Request that enables or disables a plugin.</summary>
public sealed record SetPluginEnabledRequest(bool Enabled);
