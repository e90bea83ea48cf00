using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Определение плагин-компонента, отображаемого в указанном слоте.
/// </summary>
/// <param name="Slot">Имя слота, в который встраивается компонент.</param>
/// <param name="ComponentType">Тип Blazor-компонента.</param>
/// <param name="Order">Порядок отображения компонента в слоте.</param>
/// <param name="Permission">Необходимое право.</param>
public sealed record SlotComponentDefinition(
    string Slot,
    Type ComponentType,
    int Order = 0,
    string? Permission = null);

/// <summary>Регистрация плагин-дефиниций на клиентском DI.</summary>
public static class ClientPluginServiceCollectionExtensions
{
    /// <summary>Регистрирует группу меню сайдбара.</summary>
    /// <param name="services">Коллекция сервисов клиента.</param>
    /// <param name="group">Определение группы меню.</param>
    public static IServiceCollection AddMenuGroup(this IServiceCollection services, MenuGroupDefinition group)
        => services.AddSingleton(group);
    /// <summary>Регистрирует индикатор пункта меню.</summary>
    /// <param name="services">Коллекция сервисов клиента.</param>
    /// <param name="badge">Определение индикатора.</param>
    public static IServiceCollection AddMenuBadge(this IServiceCollection services, MenuBadgeDefinition badge)
        => services.AddSingleton(badge);
    /// <summary>Регистрирует пункт сайдбара.</summary>
    /// <param name="services">Коллекция сервисов клиента.</param>
    /// <param name="item">Определение пункта меню.</param>
    public static IServiceCollection AddMenuItem(this IServiceCollection services, MenuItemDefinition item)
        => services.AddSingleton(item);
    /// <summary>Регистрирует компонент для встройки в слот портала.</summary>
    /// <typeparam name="TComponent">Тип компонента (плагина), встраиваемого в страницу.</typeparam>
    /// <param name="services">Коллекция сервисов клиента.</param>
    /// <param name="slot">Имя слота, в который встраивается компонент.</param>
    /// <param name="order">Порядок отображения в слоте.</param>
    /// <param name="permission">Необходимое право доступа.</param>
    public static IServiceCollection AddSlotComponent<TComponent>(
        this IServiceCollection services,
        string slot,
        int order = 0,
        string? permission = null)
        where TComponent : IComponent
        => services.AddSingleton(new SlotComponentDefinition(slot, typeof(TComponent), order, permission));
}
