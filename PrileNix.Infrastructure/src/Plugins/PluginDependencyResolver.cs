/*
 * Orders plugin candidates for loading and gives each one a status. Resolve first keeps one
 * candidate per id. It then walks the remaining ids alphabetically and follows each plugin's
 * dependencies depth first, so a plugin's resolution is appended only after those of its
 * dependencies. The visiting set marks the plugins on the current dependency path, and the
 * resolved map caches finished results so each plugin is resolved once.
 */
using PrileNix.Contracts.Plugins;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>A discovered plugin and whether its persisted state enables it.</summary>
public sealed record PluginCandidate(PluginManifest Manifest, bool Enabled);

/// <summary>The load status of one plugin after dependency resolution.</summary>
public sealed record PluginResolution(PluginManifest Manifest, PluginStatus Status, string? Error = null);

public static class PluginDependencyResolver
{
    /// <summary>
    /// The order plugins are loaded and initialised in (dependencies first,
    /// ties resolved by id). Every failure gives one Failed resolution.
    /// </summary>
    public static IReadOnlyList<PluginResolution> Resolve(IEnumerable<PluginCandidate> candidates)
    {
        var byId = new Dictionary<string, PluginCandidate>(StringComparer.OrdinalIgnoreCase);
        var result = new List<PluginResolution>();
        // Sorting is stable, so among candidates sharing an id (ignoring case) the first in input
        // order is kept, and the later ones are added as Failed before any other resolution.
        foreach (var candidate in candidates.OrderBy(c => c.Manifest.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!byId.TryAdd(candidate.Manifest.Id, candidate))
                result.Add(new PluginResolution(candidate.Manifest, PluginStatus.Failed,
                    $"Duplicate plugin id '{candidate.Manifest.Id}'."));
        }
        var resolved = new Dictionary<string, PluginResolution>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in byId.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            Resolve(id);
        return result;

        PluginResolution Resolve(string id)
        {
            if (resolved.TryGetValue(id, out var done))
                return done;
            var candidate = byId[id];
            if (!visiting.Add(id))
                return new PluginResolution(candidate.Manifest, PluginStatus.Failed, "cycle");

            var resolution = ResolveCandidate(candidate);
            visiting.Remove(id);
            resolved[id] = resolution;
            // Appended only after the recursive calls for its dependencies return; when A depends
            // on B, B's resolution lands before A's.
            result.Add(resolution);
            return resolution;
        }

        PluginResolution ResolveCandidate(PluginCandidate candidate)
        {
            var manifest = candidate.Manifest;
            if (!candidate.Enabled)
                return new PluginResolution(manifest, PluginStatus.Disabled);
            foreach (var dependency in manifest.Dependencies)
            {
                if (!byId.ContainsKey(dependency))
                    return new PluginResolution(manifest, PluginStatus.Failed, $"Required plugin '{dependency}' is not installed.");
                // A dependency still on the current path closes a cycle: with A needing B and B
                // needing A, B fails here, and A then fails because B could not be loaded.
                if (visiting.Contains(dependency))
                    return new PluginResolution(manifest, PluginStatus.Failed, $"Circular dependency between '{manifest.Id}' and '{dependency}'.");
                var dependencyResolution = Resolve(dependency);
                // A disabled dependency makes the dependent plugin Failed rather than Disabled.
                if (dependencyResolution.Status == PluginStatus.Disabled)
                    return new PluginResolution(manifest, PluginStatus.Failed, $"Required plugin '{dependency}' is disabled.");
                if (dependencyResolution.Status == PluginStatus.Failed)
                    return new PluginResolution(manifest, PluginStatus.Failed, $"Required plugin '{dependency}' could not be loaded.");
            }
            return new PluginResolution(manifest, PluginStatus.Ready);
        }
    }
}
