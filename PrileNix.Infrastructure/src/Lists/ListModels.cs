namespace PrileNix.Infrastructure.Lists;

/// <summary>
/// Поле витрины: имя, ключ подписи, SQL-шаблон и тип значения.
/// </summary>
public sealed record ListFieldModel(
    string Name,
    string LabelKey,
    string SqlTemplate,
    PrileNix.Contracts.Lists.ListFieldType Type,
    string? Permission = null,
    string? ValuePrefix = null,
    string? Format = null,
    IReadOnlyDictionary<string, string>? Labels = null)
{
    /// <summary>
    /// Values, Aggregates and CurrencyField are init-only and outside the positional parameters, so
    /// they stay null unless set in an object initializer or a with-expression.
    /// </summary>
    public IReadOnlyList<string>? Values { get; init; }
    public IReadOnlyList<PrileNix.Contracts.Lists.ListAggregate>? Aggregates { get; init; }
    public string? CurrencyField { get; init; }
}

/// <summary>
/// Модель витрины: источник (схема и таблица), ключ, право доступа,
/// поля (<see cref="Fields"/>) и реквизиты-ссылки на другие справочники
/// (<see cref="Relations"/>).
/// </summary>
public sealed record ListEntityModel(
    string Name,
    string LabelKey,
    string Schema,
    string Table,
    string KeyColumn,
    string Permission,
    IReadOnlyDictionary<string, ListFieldModel> Fields,
    IReadOnlyDictionary<string, ListRelationModel> Relations,
    string? CardRoute = null,
    string? CardPermission = null,
    IReadOnlySet<string>? LabelFields = null,
    IReadOnlyDictionary<string, string>? FieldLinks = null)
{
    /// <summary>
    /// Name carried by KeyField. KeyField builds a new model on every read, with an empty label
    /// key, the ObjectKey type and the template "{t}." followed by the quoted KeyColumn.
    /// </summary>
    public const string KeySegment = "$id";

    /// <summary>Постоянный предикат витрины.</summary>
    public string? BaseFilter { get; init; }

    /// <summary>
    /// Служебное поле ключа: колонка <see cref="KeyColumn"/> таблицы источника.
    /// </summary>
    public ListFieldModel KeyField =>
        new(KeySegment, "", "{t}." + ListQueryBuilder.Quote(KeyColumn), PrileNix.Contracts.Lists.ListFieldType.ObjectKey);
}

/// <summary>
/// Реквизит-ссылка витрины: другой справочник, к которому заготовлены связи
/// с этой сущностью, — строка витрины ссылается на его запись.
/// </summary>
public sealed record ListRelationModel(
    string Name,
    string LabelKey,
    string TargetEntity,
    string ForeignKeyColumn);

/// <summary>
/// Ссылка строки витрины в детализацию: путь к полю, путь к ключу
/// и клиентский маршрут карточки.
/// </summary>
public sealed record ListLinkModel(
    string Path,
    string? IdPath,
    string Route);
