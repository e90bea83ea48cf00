using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Server;

/// <summary>
/// A server-side panel filter of a list, addressed in the panel as <c>#Key</c>: <see cref="Sql"/> is
/// a condition on the list's table (<c>{t}</c>) that takes the chosen values as one array
/// parameter <c>{0}</c> of <see cref="ValueType"/>; the choices come from <see cref="OptionsEndpoint"/>.
/// </summary>
public sealed record ListPanelFilterRegistration(
    string Key,
    string LabelKey,
    string Sql,
    string OptionsEndpoint,
    ListFieldType ValueType = ListFieldType.Enum,
    string? Permission = null);

/// <summary>Fluent view over a list registration: its factory layout, panel and rules.</summary>
public sealed class ListBuilder
{
    private readonly ListRegistration _list;

    public ListBuilder(ListRegistration registration) => _list = registration;

    /// <summary>Adds a column of the factory layout; without a width it takes the remaining space.</summary>
    public ListBuilder Column(string path, int? width = null)
    {
        _list.Columns.Add(new ListLayoutColumn(path, width));
        return this;
    }

    /// <summary>Adds a step of the default sort, in the order of the calls.</summary>
    public ListBuilder SortBy(string path, bool desc = false)
    {
        _list.Sort.Add(new ListSort(path, desc));
        return this;
    }

    /// <summary>Paths every row carries even when not shown as columns.</summary>
    public ListBuilder Require(params string[] paths)
    {
        _list.RequiredPaths.AddRange(paths);
        return this;
    }

    public ListBuilder PageSize(int size)
    {
        _list.PageSize = size;
        return this;
    }

    /// <summary>The fields of the filter panel; <c>#key</c> names a <see cref="PanelFilter"/>.</summary>
    public ListBuilder Panel(params string[] paths)
    {
        _list.PanelFields.AddRange(paths);
        return this;
    }

    /// <summary>Panel fields offered as a choice among the values the list holds.</summary>
    public ListBuilder PanelChoices(params string[] paths)
    {
        _list.PanelChoices.UnionWith(paths);
        return this;
    }

    /// <summary>Adds a server-side panel filter; <paramref name="permissions"/> is the permission needed to see it.</summary>
    public ListBuilder PanelFilter(string key, string labelKey, string sql, string optionsEndpoint,
        string? permissions = null, ListFieldType valueType = ListFieldType.Enum)
    {
        _list.PanelFilters.Add(new ListPanelFilterRegistration(key, labelKey, sql, optionsEndpoint, valueType, permissions));
        return this;
    }

    /// <summary>Adds a factory formatting rule pinned to <paramref name="column"/>.</summary>
    public ListBuilder Rule(string key, string column, string condition, ListRuleStyle style)
    {
        _list.Rules.Add(new ListRule(column, condition, style, Key: key));
        return this;
    }
}

/// <summary>Registration of the entities the universal list query exposes and of the lists over them.</summary>
public static class ListServiceCollectionExtensions
{
    /// <summary>Exposes <typeparamref name="TEntity"/> of <typeparamref name="TContext"/> to lists under <paramref name="name"/>.</summary>
    public static QueryEntityBuilder AddQueryEntity<TContext, TEntity>(this IServiceCollection services,
        string name, string labelKey, string? permission = null)
        where TContext : Microsoft.EntityFrameworkCore.DbContext
        where TEntity : class
    {
        var registration = new QueryEntityRegistration
        {
            Name = name,
            ContextType = typeof(TContext),
            EntityType = typeof(TEntity),
            LabelKey = labelKey,
            Permission = permission,
        };
        services.AddSingleton(registration);
        return new QueryEntityBuilder(registration);
    }

    /// <summary>Adds fields to an entity another module registered.</summary>
    public static QueryEntityExtensionBuilder ExtendQueryEntity(this IServiceCollection services, string entityName)
    {
        var extension = new QueryEntityExtension { EntityName = entityName };
        services.AddSingleton(extension);
        return new QueryEntityExtensionBuilder(extension);
    }

    /// <summary>Declares a list over the registered query entity <paramref name="rootEntity"/>.</summary>
    public static ListBuilder AddList(this IServiceCollection services,
        string key, string rootEntity, string titleKey, string? permission = null)
    {
        var registration = new ListRegistration
        {
            Key = key,
            RootEntity = rootEntity,
            TitleKey = titleKey,
            Permission = permission,
        };
        services.AddSingleton(registration);
        return new ListBuilder(registration);
    }
}
