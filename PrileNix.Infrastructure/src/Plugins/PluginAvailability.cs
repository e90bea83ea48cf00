using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// Decides by plugin id whether the plugin of a registered service takes
/// part in the current database.
/// </summary>
public sealed class PluginAvailability(PluginStates states, ICurrentDatabase database, PluginOwnership? ownership = null)
    : IPluginAvailability
{
    /// <summary>
    /// Ids that are not loaded plugins of this installation count as enabled.
    /// </summary>
    public bool IsEnabled(string pluginId) => !states.Knows(pluginId) || states.EnabledIn(database.Key).Contains(pluginId);

    public bool IsAvailable(object registration)
    {
        var owner = ownership?.OwnerOf(registration);
        // Services no plugin owns are always available.
        return owner == null || IsEnabled(owner);
    }

    public bool IsTypeAvailable(Type type)
    {
        var owner = ownership?.OwnerOfType(type);
        return owner == null || IsEnabled(owner);
    }

    public IEnumerable<T> Filter<T>(IEnumerable<T> registrations) => registrations.Where(r => IsAvailable(r));
}
