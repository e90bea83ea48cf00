namespace PrileNix.Contracts.Licensing;

/// <summary>
/// UI-friendly snapshot of a license state — what the desktop client gets
/// from POST /api/hello and what it stores in its local install cache.
/// </summary>
public sealed record LicenseStatusDto(
    Guid InstallationId,
    LicenseState State,
    LicenseData? License,
    string? Error,
    int? DaysLeft,
    DateOnly? ReadOnlyFrom,
    int ActiveUsers,
    int Databases,
    IReadOnlyList<LicensePluginDto> Plugins,
    DateTimeOffset? InstalledAt,
    string? InstalledBy)
{
    /// <summary>Last result of online license validation (null = not done yet or offline).</summary>
    public OnlineLicenseStatusDto? Online { get; init; }
}
