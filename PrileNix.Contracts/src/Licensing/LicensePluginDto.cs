using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Licensing;

/// <summary>One plugin entry sent to clients after a license check.</summary>
public sealed record LicensePluginDto(
    string Id,
    string Name,
    bool RequiresLicense,
    bool Included)
{
    /// <summary>Permitted distributions for this plugin (empty = all).</summary>
    public PluginDistribution Distribution { get; init; }
}
