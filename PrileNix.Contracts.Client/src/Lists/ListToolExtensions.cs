/*
 * Registers a list tool by adding a ListToolDefinition singleton that records the component type
 * with its key, label key, icon, order and permission; each call adds one more registration, and
 * nothing checks for a repeated key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Client.Lists;

public static class ListToolExtensions
{
    public static IServiceCollection AddListTool<TComponent>(
        this IServiceCollection services,
        string key,
        string labelKey,
        string? icon = null,
        int order = 0,
        string? permission = null)
        where TComponent : IComponent =>
        services.AddSingleton(new ListToolDefinition
        {
            Key = key,
            LabelKey = labelKey,
            Icon = icon,
            Order = order,
            Permission = permission,
            ComponentType = typeof(TComponent)
        });
}
