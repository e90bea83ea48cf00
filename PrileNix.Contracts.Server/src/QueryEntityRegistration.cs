using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Server;

/// <summary>A field of a query entity: either a mapped property or a computed SQL column.</summary>
public sealed record QueryFieldRegistration(string Name, string LabelKey, string? Property, string? Sql,
    ListFieldType? Type, string? Permission, string? ValuePrefix, string? Format);

/// <summary>A navigation from a query entity to another registered entity through a foreign key.</summary>
public sealed record QueryRelationRegistration(string Name, string TargetEntity, string ForeignKeyProperty, string LabelKey);

/// <summary>A whitelisted entity exposed through the universal query endpoint.</summary>
public sealed class QueryEntityRegistration
{
    public required string Name { get; init; }
    public required Type ContextType { get; init; }
    public required Type EntityType { get; init; }
    public required string LabelKey { get; init; }
    public string? Permission { get; init; }
    public string? CustomFieldsProperty { get; set; }
    public string? BaseFilter { get; set; }
    public string? CardRoute { get; set; }
    public string? CardPermission { get; set; }

    /// <summary>Fields that make up the row's label.</summary>
    public HashSet<string> LabelFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Numeric fields the grid may total, each keyed to its currency field (null — no currency).</summary>
    public Dictionary<string, string?> SummableFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Field → navigation relation that supplies the value.</summary>
    public Dictionary<string, string> FieldLinks { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<QueryFieldRegistration> Fields { get; } = [];
    public List<QueryRelationRegistration> Relations { get; } = [];
}

/// <summary>Fluent registration view over a full entity.</summary>
public sealed class QueryEntityBuilder
{
    private readonly QueryEntityRegistration _entity;

    public QueryEntityBuilder(QueryEntityRegistration registration) => _entity = registration;

    /// <summary>Exposes a property as a storage column.</summary>
    public QueryEntityBuilder Field(string property, string labelKey, string? permission = null,
        string? valuePrefix = null, string? format = null)
    {
        // The property name doubles as the field name. Type stays null, unlike computed columns,
        // which always carry an explicit type.
        _entity.Fields.Add(new QueryFieldRegistration(property, labelKey, property, null, null, permission, valuePrefix, format));
        return this;
    }

    /// <summary>Adds a computed SQL column with an explicit logical type.</summary>
    public QueryEntityBuilder Computed(string name, string labelKey, string sql,
        ListFieldType type = ListFieldType.Text, string? permission = null, string? format = null)
    {
        // Computed fields have Sql and no Property. Mapped fields have the reverse, so every field
        // built here has exactly one of the two.
        _entity.Fields.Add(new QueryFieldRegistration(name, labelKey, null, sql, type, permission, null, format));
        return this;
    }

    /// <summary>Adds a computed dictionary-palette column: the value projects to a palette key.</summary>
    public QueryEntityBuilder ComputedDictionary(string name, string labelKey, string sql,
        string valuePrefix, string? permission = null)
    {
        // The type is always Dictionary, and Format is always null, since the value is rendered
        // through the palette prefix.
        _entity.Fields.Add(new QueryFieldRegistration(name, labelKey, null, sql, ListFieldType.Dictionary, permission, valuePrefix, null));
        return this;
    }

    /// <summary>A fixed SQL predicate for queries against this entity.</summary>
    public QueryEntityBuilder BaseFilter(string sql)
    {
        // Only one predicate is kept, so a second call replaces the first rather than combining
        // with it.
        _entity.BaseFilter = sql;
        return this;
    }

    /// <summary>Sets the property that holds the entity's custom fields (<c>CustomFields</c> unless named).</summary>
    public QueryEntityBuilder WithCustomFields(string property = "CustomFields")
    {
        _entity.CustomFieldsProperty = property;
        return this;
    }

    /// <summary>Points open actions for rows of this entity at its edit card and adds its label fields.</summary>
    public QueryEntityBuilder Card(string route, string? permission = null, params string[] titleFields)
    {
        _entity.CardRoute = route;
        _entity.CardPermission = permission;
        // Calling Card again overwrites the route and permission, but label fields keep
        // accumulating.
        _entity.LabelFields.UnionWith(titleFields);
        return this;
    }

    /// <summary>Declares that <paramref name="field"/> is the value of that navigation relation.</summary>
    public QueryEntityBuilder LinkTo(string field, string relation)
    {
        // The indexer replaces any earlier relation for the same field, so the last LinkTo wins.
        _entity.FieldLinks[field] = relation;
        return this;
    }

    /// <summary>Marks numeric fields summable without a currency association.</summary>
    public QueryEntityBuilder Summable(params string[] fields) => SummableIn(null, fields);

    /// <summary>Marks numeric fields summable in their row's currency; <c>null</c> — no currency.</summary>
    public QueryEntityBuilder SummableIn(string? currencyField, params string[] fields)
    {
        foreach (var field in fields)
        {
            // A field listed again takes the later currency field, and null clears an earlier
            // association.
            _entity.SummableFields[field] = currencyField;
        }
        return this;
    }

    /// <summary>Adds a navigation relation through the given foreign key.</summary>
    public QueryEntityBuilder Relation(string name, string targetEntity, string foreignKeyProperty, string labelKey)
    {
        // Neither the target entity nor the foreign key is checked against other registrations
        // here.
        _entity.Relations.Add(new QueryRelationRegistration(name, targetEntity, foreignKeyProperty, labelKey));
        return this;
    }
}

/// <summary>Extra fields supplied for an already registered entity (used by extension modules).</summary>
public sealed class QueryEntityExtension
{
    public required string EntityName { get; init; }
    public List<QueryFieldRegistration> Fields { get; } = [];
    public HashSet<string> SummableFields { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Fluent view over an extension registration for an already registered entity.</summary>
public sealed class QueryEntityExtensionBuilder
{
    private readonly QueryEntityExtension _extension;

    public QueryEntityExtensionBuilder(QueryEntityExtension extension) => _extension = extension;

    /// <summary>Adds a computed SQL column with an explicit logical type; <paramref name="valuePrefix"/> labels its values.</summary>
    public QueryEntityExtensionBuilder Computed(string name, string labelKey, string sql,
        ListFieldType type, string? permission = null, string? format = null, string? valuePrefix = null)
    {
        _extension.Fields.Add(new QueryFieldRegistration(name, labelKey, null, sql, type, permission, valuePrefix, format));
        return this;
    }

    /// <summary>Adds a computed dictionary-palette column: the value projects to a palette key.</summary>
    public QueryEntityExtensionBuilder ComputedDictionary(string name, string labelKey, string sql,
        string valuePrefix, string? permission = null)
    {
        _extension.Fields.Add(new QueryFieldRegistration(name, labelKey, null, sql, ListFieldType.Dictionary, permission, valuePrefix, null));
        return this;
    }

    /// <summary>Marks numeric fields summable without a currency association.</summary>
    public QueryEntityExtensionBuilder Summable(params string[] fields)
    {
        // Extensions can only add summable fields without a currency, because the set holds names
        // and no currency field.
        _extension.SummableFields.UnionWith(fields);
        return this;
    }
}
