using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// The set of enabled plugins per tenant database. States are stored in the
/// tenant database (core.plugin_states).
/// </summary>
public sealed class PluginStates
{
    private readonly ConcurrentDictionary<string, IReadOnlySet<string>> _enabled = new(StringComparer.Ordinal);
    private readonly DatabaseCatalog databases;
    private readonly ILogger<PluginStates> logger;
    private readonly PluginCatalog? plugins;
    private readonly Licensing.LicenseService? license;

    public PluginStates(
        DatabaseCatalog databases,
        ILogger<PluginStates> logger,
        PluginCatalog? plugins = null,
        Licensing.LicenseService? license = null)
    {
        this.databases = databases;
        this.logger = logger;
        this.plugins = plugins;
        this.license = license;
        // Any licence change drops every cached set, so the next EnabledIn recomputes against the
        // new licence.
        if (license != null)
            license.Changed += _enabled.Clear;
    }

    /// <summary>Whether the plugin is covered by the database's license (reserved plugins only).</summary>
    public bool IsLicensed(string databaseKey, PluginManifest manifest)
    {
        if (!manifest.RequiresLicense)
            return true;
        var definition = databases.Find(databaseKey);
        // Test databases count as licensed. Without a licence service, reserved plugins are
        // licensed only in test databases.
        return definition is { IsTest: true } || license?.Covers(manifest.Id) == true;
    }

    /// <summary>Whether the license lets the plugin be distributed.</summary>
    public bool IsDistributed(PluginManifest manifest)
        => license?.Distributes(manifest) ?? true;

    /// <summary>Whether <paramref name="pluginId"/> is a loaded plugin of this installation.</summary>
    public bool Knows(string pluginId)
    {
        var descriptor = plugins?.Find(pluginId);
        return descriptor is { IsLoaded: true };
    }

    /// <summary>The license's reason for not distributing the plugin; null when it may be distributed.</summary>
    public string? DistributionRefusal(PluginManifest manifest)
        => license?.DistributionRefusal(manifest);

    /// <summary>
    /// Cached per database until Invalidate or a licence change. Concurrent first calls may run
    /// Load more than once, and one result is kept.
    /// </summary>
    public IReadOnlySet<string> EnabledIn(string databaseKey)
        => _enabled.GetOrAdd(databaseKey, Load);

    public void Invalidate(string databaseKey) => _enabled.TryRemove(databaseKey, out _);

    /// <summary>
    /// A plugin is enabled when the stored state or, if there is none, its manifest
    /// says so, it is licensed and every dependency is enabled as well.
    /// </summary>
    public static IReadOnlySet<string> Compute(
        IEnumerable<PluginDescriptor> loaded,
        IReadOnlyDictionary<string, bool> stored,
        Func<PluginManifest, bool>? licensed = null)
    {
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plugin in loaded)
        {
            // A stored row overrides the manifest default, whichever way it points. Ids match
            // case-insensitively.
            var wanted = stored.TryGetValue(plugin.Manifest.Id, out var s) ? s : plugin.Manifest.EnabledByDefault;
            // Dependencies are checked against plugins already accepted, so this relies on loaded
            // listing dependencies first. A dependency that comes later leaves its dependent off.
            if (wanted && (licensed?.Invoke(plugin.Manifest) ?? true)
                && plugin.Manifest.Dependencies.All(enabled.Contains))
                enabled.Add(plugin.Manifest.Id);
        }
        return enabled;
    }

    private IReadOnlySet<string> Load(string databaseKey)
    {
        // Without a catalog the empty set is cached like any other result.
        if (plugins == null)
            return new HashSet<string>();
        var stored = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = databases.DataSource(databaseKey).OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT \"PluginId\", \"Enabled\" FROM core.plugin_states";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                stored[reader.GetString(0)] = reader.GetBoolean(1);
        }
        catch (PostgresException exception) when (exception.SqlState is "42P01" or "3F000")
        {
            // Database without the plugin schema yet: defaults apply.
            logger.LogInformation("Database {Database} has no plugin states yet; the defaults of the manifests apply", databaseKey);
        }
        // A plugin must be both licensed for this database and distributable.
        return Compute(plugins.Loaded, stored, manifest => IsLicensed(databaseKey, manifest) && IsDistributed(manifest));
    }
}
