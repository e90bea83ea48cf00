/*
 * Records which plugin owns each service instance and assembly, and looks up the owner of a
 * registration or type, giving null for ones never recorded.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// Maps registered service instances and plugin assemblies to their plugin id.
/// </summary>
public sealed class PluginOwnership
{
    /// <summary>
    /// Keyed by reference, so two instances that compare equal are still tracked apart.
    /// </summary>
    private readonly ConcurrentDictionary<object, string> _instances = new(ReferenceEqualityComparer.Instance);
    private readonly ConcurrentDictionary<Assembly, string> _assemblies = new();

    public void Record(string pluginId, IEnumerable<ServiceDescriptor> added)
    {
        foreach (var descriptor in added)
        {
            var instance = descriptor.IsKeyedService
                ? descriptor.KeyedImplementationInstance
                : descriptor.ImplementationInstance;
            if (instance != null)
                _instances.TryAdd(instance, pluginId);
        }
    }

    public void RecordAssembly(string pluginId, Assembly assembly)
        => _assemblies.TryAdd(assembly, pluginId);

    public string? OwnerOf(object registration)
        => _instances.TryGetValue(registration, out var id) ? id : OwnerOfType(registration.GetType());

    public string? OwnerOfType(Type type)
        => _assemblies.TryGetValue(type.Assembly, out var id) ? id : null;
}
