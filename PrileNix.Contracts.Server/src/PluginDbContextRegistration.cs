namespace PrileNix.Contracts.Server;

/// <summary>One per plugin context; collected at startup.</summary>
public sealed record PluginDbContextRegistration(Type ContextType);
