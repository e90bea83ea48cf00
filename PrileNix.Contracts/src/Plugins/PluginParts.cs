using System.Reflection;
using System.Text.RegularExpressions;

namespace PrileNix.Contracts.Plugins;

public enum PluginDistribution { Shared, Internal, Dedicated }

/// <summary>The server part of a plugin: its assembly in the plugin's <c>server/</c> folder.</summary>
public sealed record PluginServerManifest
{
    public required string Assembly { get; init; }
}

/// <summary>A client part of a plugin: the assemblies the browser loads, the one holding the entry
/// point, and (for the portal) the portal apps it belongs to.</summary>
public sealed record PluginClientManifest
{
    public IReadOnlyList<string> Assemblies { get; init; } = Array.Empty<string>();

    public string EntryAssembly { get; init; } = "";

    /// <summary>Portal app ids; empty means the main portal (<c>portal</c>) only.</summary>
    public IReadOnlyList<string> Apps { get; init; } = Array.Empty<string>();

    public bool InApp(string app) => Apps.Count == 0
        ? string.Equals(app, "portal", StringComparison.Ordinal)
        : Apps.Contains(app, StringComparer.Ordinal);
}

/// <summary>The version of the running product: the product version of PrileNix.Contracts, without build metadata.</summary>
public static class HostVersion
{
    public static string Current { get; } =
        (typeof(HostVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(HostVersion).Assembly.GetName().Version?.ToString(3)
         ?? "0.0.0").Split('+')[0];
}

/// <summary>Ids of portal apps, which stand as the first segment of a portal path.</summary>
public static partial class PortalApps
{
    public static bool IsValidId(string? id) => id is not null && Id().IsMatch(id);

    [GeneratedRegex("^[a-z][a-z0-9-]{0,31}$")]
    private static partial Regex Id();
}
