namespace PrileNix.Infrastructure.Installation;

/// <summary>How this copy of the system is deployed.</summary>
public enum TenancyMode { Local, Cloud }
