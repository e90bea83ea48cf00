using System.Collections.Generic;

using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Api;

/// <summary>
/// A single plugin as reported to the admin area. Carries the manifest identity plus the
/// plugin's current load state and last error.
/// </summary>
public sealed record PluginInfo(
    string Id,
    string Name,
    string Version,
    string Description,
    IReadOnlyList<string> Dependencies,
    bool Loaded,
    bool Enabled,
    string? Error,
    // True when the plugin is active, which is not implied by Loaded.
    bool Active = false,
    // False for plugins that require no licence.
    bool RequiresLicense = false,
    bool Licensed = true)
{
    /// <summary>
    /// Translations of the plugin's description, keyed by culture tag. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> Descriptions { get; init; } =
        new Dictionary<string, string>();

    /// <summary>How the plugin reaches the host project.</summary>
    public PluginDistribution Distribution { get; init; }

    /// <summary>Customers the plugin is issued for. Empty by default.</summary>
    public IReadOnlyList<string> Customers { get; init; } = [];

    /// <summary>License requirements. Empty by default.</summary>
    public IReadOnlyList<string> Requirements { get; init; } = [];

    /// <summary>
    /// Why the plugin is not installable for this host, as a human-readable reason.
    /// Null when nothing is wrong.
    /// </summary>
    public string? NotDistributed { get; init; }
}
