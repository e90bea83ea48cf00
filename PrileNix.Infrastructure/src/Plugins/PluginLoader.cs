/*
 * Builds the plugin catalog from a folder of plugin subfolders. Load reads and checks each
 * folder's plugin.json, then passes the survivors to PluginDependencyResolver and turns each
 * resolution into a descriptor through Create. Two pieces of state carry across that loop: the ids
 * already loaded and the load contexts created so far. A plugin is checked against them, so it can
 * only rely on plugins processed before it in the resolver's order. Every folder that has a
 * manifest ends in the catalog exactly once, whether it loaded, was disabled or failed, so the
 * caller can report every plugin.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// Discovers, verifies and loads plugins. It has no IServiceCollection of its
/// own: the caller decides what to copy into the host container. That keeps
/// the loader testable and keeps Infrastructure free of Host references.
/// </summary>
public sealed class PluginLoader(ILogger<PluginLoader> logger)
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so both "id" and "Id" bind. Comments
    /// and trailing commas are accepted because people edit manifests by hand.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public const string ManifestFileName = "plugin.json";
    public const string ServerFolder = "server";
    public const string ClientFolder = "client";

    /// <summary>
    /// Returns one descriptor per folder that has a manifest. Bad manifests, failed checks and load
    /// errors are recorded as Failed descriptors and logged; they are not thrown.
    /// </summary>
    public PluginCatalog Load(
        string pluginsRoot,
        IReadOnlyDictionary<string, bool>? enabledOverrides = null,
        // Optional integrity gate: returns a failure reason, or null to let the
        // plugin be loaded (subject to the enabled/dependency checks below).
        Func<string, PluginManifest, string?>? verify = null,
        string? hostVersion = null)
    {
        // Tests can pass an explicit version so the compatibility check does not depend on the
        // running build.
        hostVersion ??= HostVersion.Current;
        var catalog = new List<PluginDescriptor>();

        if (!Directory.Exists(pluginsRoot))
        {
            logger.LogWarning("Plugins folder {PluginsRoot} does not exist; starting without plugins", pluginsRoot);
            return new PluginCatalog(catalog);
        }

        var candidates = new Dictionary<PluginManifest, string>(ReferenceEqualityComparer.Instance);
        var order = new List<PluginCandidate>();

        // Sorting the folder names makes the candidate order the same on every file system, and
        // the resolver starts from that order.
        foreach (var directory in Directory.GetDirectories(pluginsRoot).Order(StringComparer.OrdinalIgnoreCase))
        {
            var manifestPath = Path.Combine(directory, ManifestFileName);
            if (!File.Exists(manifestPath)) continue; // an ordinary folder, not a plugin

            try
            {
                var manifest = ReadManifest(manifestPath);
                // If verify is absent, or returns null, the host compatibility check still runs. A
                // verify reason takes precedence, and Incompatible is then skipped.
                var reason = verify?.Invoke(directory, manifest) ?? Incompatible(manifest, hostVersion);
                if (reason is not null)
                {
                    logger.LogError("Plugin {PluginId} is not loaded: {Reason}", manifest.Id, reason);
                    catalog.Add(new PluginDescriptor
                    {
                        Manifest = manifest,
                        Directory = directory,
                        Status = PluginStatus.Failed,
                        Error = reason,
                    });
                    continue;
                }
                // The key is the manifest object itself, not its contents. The lookups below
                // therefore depend on the resolver handing back the same manifest instances it was
                // given.
                candidates[manifest] = directory;
                // With no overrides every plugin is enabled. With overrides, a plugin the map
                // names follows the map, and any other plugin uses EnabledByDefault. For example,
                // {"x": false} disables x even if its manifest says true.
                var enabled = enabledOverrides is null
                    || (enabledOverrides.TryGetValue(manifest.Id, out var o) ? o : manifest.EnabledByDefault);
                order.Add(new PluginCandidate(manifest, enabled));
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
            {
                logger.LogError(ex, "Invalid plugin manifest {ManifestPath}", manifestPath);
                catalog.Add(new PluginDescriptor
                {
                    Manifest = new PluginManifest { Id = Path.GetFileName(directory), Name = Path.GetFileName(directory) },
                    Directory = directory,
                    Status = PluginStatus.Failed,
                    Error = $"Invalid plugin.json: {ex.Message}",
                });
            }
        }

        var contexts = new Dictionary<string, PluginLoadContext>(StringComparer.OrdinalIgnoreCase);
        // Holds the ids that reached Ready. Create uses it to reject plugins whose dependencies
        // are not in this set.
        var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var resolution in PluginDependencyResolver.Resolve(order))
        {
            PluginDescriptor descriptor;
            // Version ranges are only checked for resolutions the resolver marked Ready. The check
            // runs against the catalog built so far, so a required plugin is found only if its
            // descriptor was added earlier.
            if (resolution.Status == PluginStatus.Ready
                && UnmetRequirement(resolution.Manifest, catalog) is { } unmet)
            {
                descriptor = new PluginDescriptor
                {
                    Manifest = resolution.Manifest,
                    Directory = candidates[resolution.Manifest],
                    Status = PluginStatus.Failed,
                    Error = unmet,
                };
            }
            else
            {
                descriptor = Create(resolution, candidates[resolution.Manifest], contexts, loaded);
            }
            catalog.Add(descriptor);

            switch (descriptor.Status)
            {
                case PluginStatus.Ready:
                    // Recording the id here is what lets later plugins that depend on this one
                    // pass Create's dependency check.
                    loaded.Add(descriptor.Manifest.Id);
                    logger.LogInformation("Plugin {PluginId} {Version} loaded", descriptor.Manifest.Id, descriptor.Manifest.Version);
                    break;
                case PluginStatus.Disabled:
                    logger.LogInformation("Plugin {PluginId} is disabled", descriptor.Manifest.Id);
                    break;
                default:
                    logger.LogError("Plugin {PluginId} was not loaded: {Error}", descriptor.Manifest.Id, descriptor.Error);
                    break;
            }
        }

        return new PluginCatalog(catalog);
    }

    /// <summary>Returns a failure reason, or null when the host can run the plugin.</summary>
    public static string? Incompatible(PluginManifest manifest, string hostVersion)
    {
        // The host field and a "core" entry under requires are both treated as ranges on the host
        // version, and both must be met. A blank one is skipped.
        foreach (var range in new[] { manifest.Host, manifest.Requires.GetValueOrDefault("core") })
        {
            if (string.IsNullOrWhiteSpace(range)) continue;
            if (VersionRange.Validate(range) is { } problem) return $"Invalid host range: {problem}";
            if (!VersionRange.Satisfies(range, hostVersion))
            {
                return $"The plugin {manifest.Id} {manifest.Version} needs the host {range}; this host is {hostVersion}.";
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a failure reason when another loaded plugin does not satisfy this
    /// plugin's <c>requires</c> range, or null when every requirement is met.
    /// A missing entry means the dependency did not turn up as loaded (it was
    /// disabled, failed, or never resolved), so the plugin cannot safely load.
    /// </summary>
    public static string? UnmetRequirement(
        PluginManifest manifest, IEnumerable<PluginDescriptor> loaded)
    {
        // "core" names the host rather than a plugin, so Incompatible handles it and this loop
        // skips it.
        foreach (var (id, range) in manifest.Requires.Where(
            r => !string.Equals(r.Key, "core", StringComparison.OrdinalIgnoreCase)))
        {
            if (VersionRange.Validate(range) is { } problem)
            {
                return $"Invalid range of the plugin {id}: {problem}";
            }
            // Only descriptors with IsLoaded count. A failed or disabled plugin with the same id
            // is treated the same as one that is absent.
            var installed = loaded.FirstOrDefault(
                d => d.IsLoaded && string.Equals(d.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));
            if (installed is null)
            {
                return $"The plugin {manifest.Id} {manifest.Version} needs the plugin {id} {range}, which is not loaded.";
            }
            // If the installed version cannot be parsed, it is reported as not satisfying the
            // range, using the same message as a real version mismatch.
            if (!SemanticVersion.TryParse(installed.Manifest.Version, out var version)
                || !VersionRange.Satisfies(range, version))
            {
                return $"The plugin {manifest.Id} {manifest.Version} needs the plugin {id} {range}; installed is {installed.Manifest.Version}.";
            }
        }
        return null;
    }

    public static PluginManifest ReadManifest(string path)
    {
        using var stream = File.OpenRead(path);
        // Deserialize returns null for a JSON null document. That case becomes
        // InvalidDataException so Load's catch records it as an invalid manifest.
        var manifest = JsonSerializer.Deserialize<PluginManifest>(stream, ManifestJson)
            ?? throw new InvalidDataException("The manifest is empty.");

        // The id is a folder name and a settings key: keep it to ASCII letters, digits, '-' and '_'.
        if (string.IsNullOrWhiteSpace(manifest.Id) || manifest.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new InvalidDataException("The plugin id may contain only letters, digits, '-' and '_'.");
        }
        return manifest;
    }

    private static PluginDescriptor Create(
        PluginResolution resolution,
        string directory,
        Dictionary<string, PluginLoadContext> contexts,
        HashSet<string> loaded)
    {
        var manifest = resolution.Manifest;
        // Disabled and failed resolutions are passed through with the resolver's own status and
        // error, and no assembly is loaded for them.
        if (resolution.Status != PluginStatus.Ready)
        {
            return new PluginDescriptor { Manifest = manifest, Directory = directory, Status = resolution.Status, Error = resolution.Error };
        }

        // Checks the declared dependencies against the ids that reached Ready. A dependency that
        // was disabled or failed stops this plugin.
        var missing = manifest.Dependencies.FirstOrDefault(d => !loaded.Contains(d));
        if (missing is not null)
        {
            return Failed($"Required plugin '{missing}' could not be loaded.");
        }

        if (manifest.Server is null)
        {
            // A client-only plugin: nothing server-side to load.
            return new PluginDescriptor { Manifest = manifest, Directory = directory, Status = PluginStatus.Ready };
        }

        try
        {
            // The assembly name from the manifest is combined under the plugin's server folder and
            // made absolute before the existence check.
            var assemblyPath = Path.GetFullPath(Path.Combine(directory, ServerFolder, manifest.Server.Assembly));
            if (!File.Exists(assemblyPath))
            {
                return Failed($"Assembly '{manifest.Server.Assembly}' was not found in the '{ServerFolder}' folder.");
            }

            // The context bridges to the contexts of the plugin's dependencies, so
            // dependent plugins share one copy of each dependency and see the same types.
            var bridges = TransitiveDependencies(manifest, contexts);
            var context = new PluginLoadContext(manifest.Id, assemblyPath, bridges);
            var assembly = context.LoadMainAssembly(assemblyPath);

            // Only non-abstract classes that implement IServerPlugin count. Zero or two or more is
            // a failure, because there would be no single entry point to create.
            var plugins = assembly.GetTypes()
                .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IServerPlugin).IsAssignableFrom(t))
                .ToList();
            if (plugins.Count != 1)
            {
                return Failed($"Expected exactly one {nameof(IServerPlugin)} implementation in '{manifest.Server.Assembly}', found {plugins.Count}.");
            }

            // The instance is created with the public parameterless constructor. An exception
            // inside that constructor arrives as TargetInvocationException, which the catch below
            // handles.
            var instance = (IServerPlugin)Activator.CreateInstance(plugins[0])!;
            // The context is registered only after success, so a plugin that failed is never
            // bridged into a dependent's context.
            contexts[manifest.Id] = context;

            return new PluginDescriptor
            {
                Manifest = manifest,
                Directory = directory,
                Status = PluginStatus.Ready,
                Instance = instance,
                ServerAssembly = assembly,
            };
        }
        // A damaged or mismatched plugin must not bring the host down.
        catch (Exception ex) when (ex is BadImageFormatException or IOException
            or ReflectionTypeLoadException or MissingMethodException or TypeLoadException
            or TargetInvocationException)
        {
            return Failed($"{ex.GetType().Name}: {ex.Message}");
        }

        PluginDescriptor Failed(string error) => new()
        {
            Manifest = manifest,
            Directory = directory,
            Status = PluginStatus.Failed,
            Error = error,
        };
    }

    /// <summary>
    /// Collects the contexts to bridge: each direct dependency's context followed by that context's
    /// own Dependencies, with duplicates removed. For example, if A depends on B and B bridges C, A
    /// gets [B, C].
    /// </summary>
    private static List<PluginLoadContext> TransitiveDependencies(
        PluginManifest manifest, Dictionary<string, PluginLoadContext> contexts)
    {
        var result = new List<PluginLoadContext>();
        foreach (var dependency in manifest.Dependencies)
        {
            // A dependency with no context is skipped. That is the case for a client-only plugin,
            // which has no server assembly.
            if (!contexts.TryGetValue(dependency, out var context)) continue;
            foreach (var item in context.Dependencies.Prepend(context))
            {
                // The list is small, so a linear Contains is enough to keep the first position of
                // each context and drop repeats from shared dependencies.
                if (!result.Contains(item)) result.Add(item);
            }
        }
        return result;
    }
}
