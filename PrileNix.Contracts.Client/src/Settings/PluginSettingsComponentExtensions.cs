/*
 * Adds a new singleton PluginSettingsComponentDefinition on each call rather than replacing one,
 * so code that resolves every definition sees all registered components.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Client.Settings;

public static class PluginSettingsComponentExtensions
{
    public static IServiceCollection AddPluginSettingsComponent<TComponent>(this IServiceCollection services, string key, string titleKey, string? permission = null)
        where TComponent : IComponent
        => services.AddSingleton(new PluginSettingsComponentDefinition(key, titleKey, typeof(TComponent), permission));
}
