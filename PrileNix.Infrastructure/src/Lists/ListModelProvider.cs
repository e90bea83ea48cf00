using System.Collections.Concurrent;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Forms;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrileNix.Infrastructure.Lists;

/// <summary>Builds and memoizes the <see cref="ListModel"/>: entity and field metadata from the EF Core model.</summary>
public sealed class ListModelProvider
{
    // Every permission is held when the factory layout of a list is validated: its columns are
    // checked against a superuser, but at request time each user sees only what their permissions allow.
    private sealed class AllPermissions : IReadOnlySet<string>
    {
        /// <summary>
        /// Only Contains answers as a full set, so any permission check passes. Enumerating yields
        /// nothing, so code that lists the permissions instead of asking Contains would see none.
        /// </summary>
        public static readonly AllPermissions Instance = new();
        public int Count => int.MaxValue;
        public bool Contains(string item) => true;
        public bool IsProperSubsetOf(IEnumerable<string> other) => false;
        public bool IsProperSupersetOf(IEnumerable<string> other) => true;
        public bool IsSubsetOf(IEnumerable<string> other) => false;
        public bool IsSupersetOf(IEnumerable<string> other) => true;
        public bool Overlaps(IEnumerable<string> other) => true;
        public bool SetEquals(IEnumerable<string> other) => false;
        public IEnumerator<string> GetEnumerator() => Enumerable.Empty<string>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public ListModelProvider(IEnumerable<QueryEntityRegistration> entities,
        IEnumerable<ListRegistration> lists, IEnumerable<QueryEntityExtension> extensions,
        ILogger<ListModelProvider> logger)
    {
        _entities = entities;
        _lists = lists;
        _extensions = extensions;
        _logger = logger;
    }

    /// <summary>The model of the installation the <paramref name="services"/> belong to — the fields
    /// of an entity are created per installation, so the metadata of two installations are different things.</summary>
    public ListModel Get(IServiceProvider services)
    {
        var key = KeyOf(services);
        lock (_lock)
        {
            if (!_models.TryGetValue(key, out var model))
            {
                // The installations are few, but a plugin reload changes the key of all of them —
                // the models of the old sets are not needed any more.
                var prefix = DatabaseOf(services) + "|";
                // This runs only when the key is missing, meaning this database has a plugin set
                // not seen before. Matching on database plus "|" keeps database "a" from removing
                // the models of "ab". Only this database's models are dropped; other installations
                // keep theirs.
                foreach (var stale in _models.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                    _models.Remove(stale);
                // The build runs under the lock, so concurrent callers wait for one build. If
                // Build throws, the stale models are already gone and nothing is stored, so the
                // next call builds again.
                _models[key] = model = Build(services);
            }
            return model;
        }
    }

    /// <summary>Called when the plugin set has been reloaded — the model is built again on the next
    /// request, after which the new set of the lists is in use as well.</summary>
    public void Invalidate()
    {
        // This clears every installation, not only the caller's.
        lock (_lock) _models.Clear();
    }

    /// <summary>
    /// Without ICurrentDatabase the key is "", so all such service providers share one model.
    /// </summary>
    private static string DatabaseOf(IServiceProvider services) => services.GetService<ICurrentDatabase>()?.Key ?? "";

    private static string KeyOf(IServiceProvider services)
    {
        var database = DatabaseOf(services);
        var plugins = services.GetService<PluginStates>()?.EnabledIn(database)
            ?? (IReadOnlySet<string>)new HashSet<string>();
        // The plugin names are sorted ordinally so the same set gives the same key in any order.
        // For example, database "main" with {b, a} gives "main|a,b", and no plugins give "main|".
        return database + "|" + string.Join(',', plugins.Order(StringComparer.Ordinal));
    }

    private ListModel Build(IServiceProvider services)
    {
        var entities = new List<ListEntityModel>();
        // Every active field: a view of a plugin's table includes the columns the plugin added to it.
        // Only the fields some plugin supports count — a field of an uninstalled plugin is not shown.
        var customFields = _entities.Any(e => e.CustomFieldsProperty != null)
            ? services.GetRequiredService<CoreDbContext>().CustomFields.AsNoTracking().Where(f => f.IsActive)
                .OrderBy(f => f.Order).ToList()
                .Where(f => CustomFieldService.FieldWorks(
                    services.GetServices<PluginCustomFieldRegistration>(),
                    services.GetService<PluginAvailability>(), f)).ToList()
            : new List<CustomFieldDefinition>();
        // The custom field table is queried only when some entity has a custom fields property.
        // Otherwise the list stays empty and no query is made.
        foreach (var registration in _entities)
        {
            var contextType = registration.ContextType;
            var context = (DbContext)services.GetRequiredService(contextType);
            // Any entity error throws and fails the whole build, so no model is cached for this
            // key.
            var entityType = context.Model.FindEntityType(registration.EntityType)
                ?? throw new InvalidOperationException(
                    $"List entity '{registration.Name}': {registration.EntityType.Name} is not part of {contextType.Name}.");

            entities.Add(Map(registration, entityType, customFields.Where(f => f.EntityKey == registration.Name),
                _extensions.Where(e => string.Equals(e.EntityName, registration.Name,
                    StringComparison.OrdinalIgnoreCase)).ToList(),
                services.GetServices<PluginCustomFieldRegistration>().ToList()));
        }

        var byName = entities.Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lists = new List<ListDefinitionModel>();
        foreach (var registration in _lists)
        {
            // A list with an unknown root entity is skipped with an error and does not fail the
            // build. The lookup ignores case.
            if (!byName.Contains(registration.RootEntity))
            {
                _logger.LogError("List {List} refers to the unknown entity {Entity}; the list is not available",
                    registration.Key, registration.RootEntity);
                continue;
            }

            var layout = new ListLayout(registration.Key,
                registration.Columns.ToList(), registration.Sort.ToList(),
                registration.PageSize, 1,
                Rules: registration.Rules.Count == 0 ? null : registration.Rules.ToList())
            {
                Panel = registration.PanelFields.ToList()
            };
            // PanelFilters keys are case-insensitive, so two filters whose keys differ only by
            // case make ToDictionary throw and fail the build.
            var definition = new ListDefinitionModel(
                registration.Key, registration.TitleKey, registration.RootEntity, registration.Permission, layout,
                registration.RequiredPaths.ToList())
            {
                PanelFilters = registration.PanelFilters.ToDictionary(
                    f => f.Key, f => f, StringComparer.OrdinalIgnoreCase),
                PanelChoices = registration.PanelChoices.ToList()
            };
            lists.Add(definition);
        }

        var model = new ListModel(entities, lists);

        foreach (var definition in model.Lists.Values)
        {
            foreach (var path in definition.Factory.Columns.Select(c => c.Path).Concat(definition.RequiredPaths))
            {
                // Validation only logs, so a broken factory column still ships. Because the check
                // holds every permission, a failure here means the path is wrong, not forbidden.
                if (!model.TryResolve(definition, path, AllPermissions.Instance, out _))
                    _logger.LogWarning("List {List}: column {Path} of the factory layout cannot be resolved",
                        definition.Key, path);
            }

            // Panel may be null, which means no panel fields.
            foreach (var path in definition.Factory.Panel ?? [])
            {
                // The panel filters are not fields; they are built by the list.
                if (definition.PanelFilter(path, AllPermissions.Instance) != null) continue;
                if (!model.TryResolve(definition, path, AllPermissions.Instance, out _))
                    _logger.LogWarning("List {List}: field {Path} of the factory panel cannot be resolved",
                        definition.Key, path);
            }
        }

        _logger.LogInformation("Configurable lists ready: {Lists} list(s) over {Entities} entities",
            model.Lists.Count, model.Entities.Count);
        return model;
    }

    private static ListEntityModel Map(QueryEntityRegistration registration, IEntityType entityType,
        IEnumerable<PrileNix.Infrastructure.Persistence.CustomFieldDefinition> customFields,
        IReadOnlyList<QueryEntityExtension> extensions,
        IReadOnlyList<PluginCustomFieldRegistration> registrations)
    {
        var tableName = entityType.GetTableName()
            ?? throw new InvalidOperationException($"List entity '{registration.Name}' is not mapped to a table.");
        // An entity without a configured schema is assumed to be in PostgreSQL's default schema.
        var schema = entityType.GetSchema() ?? "public";

        var pk = entityType.FindPrimaryKey()?.Properties;
        // A null key and a composite key are both rejected.
        if (pk is not { Count: 1 })
            throw new InvalidOperationException($"List entity '{registration.Name}' must have a single-column primary key.");
        var primaryColumn = pk[0].GetColumnName();

        var fields = new Dictionary<string, ListFieldModel>(StringComparer.OrdinalIgnoreCase);
        // Later declarations with the same name, ignoring case, replace earlier ones.
        foreach (var declared in registration.Fields)
        {
            // An expression instead of a property — already valid SQL, evaluated on the main table.
            // The builder checks it when it compiles, and the factory layout gets the same check.
            if (declared.Sql is { } sql)
            {
                fields[declared.Name] = new ListFieldModel(
                    declared.Name, declared.LabelKey, sql, declared.Type.GetValueOrDefault(), declared.Permission,
                    declared.ValuePrefix, declared.Format, null);
                continue;
            }
            // A field without Sql must name a property.
            var property = entityType.FindProperty(declared.Property!)
                ?? throw new InvalidOperationException(
                    $"List entity '{registration.Name}': property '{declared.Property}' does not exist.");
            // The nullable wrapper is unwrapped so that int? is typed like int.
            var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
            // "{{t}}" renders as the literal "{t}" placeholder for the table alias. An enum field
            // gets its names as Values and, unless one is declared, a prefix such as
            // "Enum.Status." for a Status enum.
            fields[declared.Name] = new ListFieldModel(
                declared.Name, declared.LabelKey, $"{{t}}.{ListQueryBuilder.Quote(property.GetColumnName())}",
                declared.Type ?? TypeOf(clrType), declared.Permission,
                declared.ValuePrefix ?? (clrType.IsEnum ? $"Enum.{clrType.Name}." : null), declared.Format)
            {
                Values = clrType.IsEnum ? Enum.GetNames(clrType) : null
            };
        }

        // A value stored in the custom fields of the entity gets the type of its field. A field of
        // the plugin must be there even when no row of this entity has it, hence the list of fields
        // the plugin supports — a list of fields over a plugin's table includes them.
        if (registration.CustomFieldsProperty is { } customFieldsProperty)
        {
            var column = $"{{t}}.{ListQueryBuilder.Quote((entityType.FindProperty(customFieldsProperty) ?? throw new InvalidOperationException(
                $"List entity '{registration.Name}': custom fields property '{customFieldsProperty}' does not exist.")).GetColumnName())}";
            foreach (var custom in customFields)
            {
                // Single quotes are doubled to keep the key inside the SQL string literal, so o'k
                // becomes o''k.
                var key = custom.Key?.Replace("'", "''");
                // ->> returns text, and NULLIF turns an empty string into NULL so that the cast
                // does not fail on "". Any other field type stays text.
                var (expression, type) = custom.Type switch
                {
                    CustomFieldType.Number => ($"NULLIF({column} ->> '{key}', '')::numeric", ListFieldType.Number),
                    CustomFieldType.Date => ($"NULLIF({column} ->> '{key}', '')::date", ListFieldType.Date),
                    CustomFieldType.Checkbox => ($"NULLIF({column} ->> '{key}', '')::boolean", ListFieldType.Boolean),
                    _ => ($"{column} ->> '{key}'", ListFieldType.Text)
                };
                // It is not in the entity model — its name, label, type and the choices come
                // from the field itself.
                var view = CustomFieldService.ToDto(custom);
                // The permission of the field decides the visibility of the field in every list and
                // every query: without it every user sees every field of the table.
                fields[CustomFieldKeys.FieldKey(custom.Key)] = new ListFieldModel(
                    CustomFieldKeys.FieldKey(custom.Key), "", expression, type,
                    CustomFieldService.ViewPermissionOf(registrations, custom),
                    Labels: view.Labels)
                {
                    // A number can be summed up; the aggregate is wanted for an amount, not for
                    // a date or a code.
                    Aggregates = type == ListFieldType.Number ? AllAggregates : null
                };
            }
        }

        // A plugin's expression fields over this entity — the grid of a plugin wants columns
        // and totals over data it does not own. A field already declared wins.
        foreach (var registered in extensions.SelectMany(e => e.Fields).Where(f => f.Sql != null))
            fields.TryAdd(registered.Name, new ListFieldModel(
                registered.Name, registered.LabelKey, registered.Sql!, registered.Type.GetValueOrDefault(),
                registered.Permission, registered.ValuePrefix, registered.Format));
        // Registration entries carry a currency field, while extension entries have none. This
        // runs after all fields are added, so extension and custom fields can be summed too.
        foreach (var (name, currency) in registration.SummableFields.Concat(
                     extensions.SelectMany(e => e.SummableFields).Select(f => KeyValuePair.Create(f, (string?)null))))
        {
            // The check reads as: the field is missing or not a number, or a named currency field
            // does not exist.
            if (!fields.TryGetValue(name, out var field) || field.Type != ListFieldType.Number
                || currency != null && !fields.ContainsKey(currency))
            {
                throw new InvalidOperationException(
                    $"List entity '{registration.Name}': '{name}' cannot be added up "
                    + "(not a number, or the field with its currency does not exist).");
            }

            // This replaces the entry with a copy, leaving the other properties unchanged.
            fields[name] = field with { Aggregates = AllAggregates, CurrencyField = currency };
        }

        var relations = new Dictionary<string, ListRelationModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var relation in registration.Relations)
        {
            // Only the foreign key property is checked; the target entity name is not checked
            // here.
            var foreignKey = entityType.FindProperty(relation.ForeignKeyProperty)
                ?? throw new InvalidOperationException(
                    $"List entity '{registration.Name}': foreign key '{relation.ForeignKeyProperty}' does not exist.");
            relations[relation.Name] = new ListRelationModel(
                relation.Name, relation.LabelKey, relation.TargetEntity, foreignKey.GetColumnName());
        }

        return new ListEntityModel(
            registration.Name, registration.LabelKey, schema, tableName, primaryColumn, registration.Permission,
            fields, relations, registration.CardRoute, registration.CardPermission,
            registration.LabelFields.ToHashSet(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, string>(registration.FieldLinks, StringComparer.OrdinalIgnoreCase))
        {
            BaseFilter = registration.BaseFilter
        };
    }

    /// <summary>
    /// Types not listed here, such as byte, ulong or TimeSpan, fall back to String. Enums count as
    /// String because their names are listed as Values.
    /// </summary>
    private static ListFieldType TypeOf(Type type)
    {
        if (type == typeof(string) || type.IsEnum) return ListFieldType.Text;
        if (type == typeof(bool)) return ListFieldType.Boolean;
        if (type == typeof(Guid)) return ListFieldType.Enum;
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(DateOnly))
            return ListFieldType.Date;
        if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)
            || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(uint))
            return ListFieldType.Number;
        return ListFieldType.Text;
    }

    private static readonly IReadOnlyList<ListAggregate> AllAggregates = Enum.GetValues<ListAggregate>();

    private readonly IEnumerable<QueryEntityRegistration> _entities;
    private readonly IEnumerable<ListRegistration> _lists;
    private readonly IEnumerable<QueryEntityExtension> _extensions;
    private readonly ILogger<ListModelProvider> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, ListModel> _models = new(StringComparer.Ordinal);
}
