using System.Reflection;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Plugins;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// The outcome of loading one discovered plugin.
/// </summary>
public sealed class PluginDescriptor
{
    public required PluginManifest Manifest { get; init; }
    public required string Directory { get; init; }
    public required PluginStatus Status { get; init; }
    public string? Error { get; init; }
    /// <summary>The plugin's server instance, if any.</summary>
    public IServerPlugin? Instance { get; init; }
    /// <summary>The plugin's server assembly, if any.</summary>
    public Assembly? ServerAssembly { get; init; }

    /// <summary>
    /// Only Ready counts as loaded. Disabled and Failed plugins are kept in All but never in
    /// Loaded.
    /// </summary>
    public bool IsLoaded => Status == PluginStatus.Ready;
    public string ClientDirectory => Path.Combine(Directory, "client");
}

/// <summary>Every plugin found on disk.</summary>
public sealed class PluginCatalog
{
    public PluginCatalog(IReadOnlyList<PluginDescriptor> plugins) => All = plugins;
    public IReadOnlyList<PluginDescriptor> All { get; }
    public IEnumerable<PluginDescriptor> Loaded => All.Where(p => p.IsLoaded);
    /// <summary>
    /// Ids match ignoring case. If duplicates exist, the first one in All wins.
    /// </summary>
    public PluginDescriptor? Find(string id) => All.FirstOrDefault(p => string.Equals(p.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));
}
