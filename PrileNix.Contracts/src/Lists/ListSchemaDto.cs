using System.Collections.Generic;

namespace PrileNix.Contracts.Lists;

/// <summary>
/// /api/v1/lists/schema 응답 행 — 도메인 컬럼 묘사.
/// Type 별로 사용되는 필드가 다르다 (예: Enum=Labels, Link=IsLink, Aggregate=Values+Aggregates).
/// </summary>
public sealed record ListFieldDto(
    string Name,
    string LabelKey,
    ListFieldType Type,
    string? ValuePrefix,
    string? Format,
    IReadOnlyDictionary<string, string>? Labels = null,
    bool IsLink = false)
{
    /// <summary>Aggregate 타입의 모집단 값들 (리소스 키). 다른 타입은 null.</summary>
    public IReadOnlyList<string>? Values { get; init; }

    /// <summary>Aggregate 타입의 집계식.</summary>
    public IReadOnlyList<ListAggregate>? Aggregates { get; init; }
}

/// <summary>엔티티 간 관계.</summary>
public sealed record ListRelationDto(string Name, string LabelKey, string Target);

/// <summary>
/// One entity of the schema: its describable columns and the named relations leading from it to a
/// target.
/// </summary>
public sealed record ListEntityDto(
    string LabelKey,
    IReadOnlyList<ListFieldDto> Fields,
    IReadOnlyList<ListRelationDto> Relations);

/// <summary>
/// RootEntity names the starting entity and Entities holds each entity by key. PanelFilters and
/// PanelChoices start as empty arrays, so they are not null when left unset.
/// </summary>
public sealed record ListSchemaDto(
    string Key,
    string TitleKey,
    string RootEntity,
    IReadOnlyDictionary<string, ListEntityDto> Entities)
{
    /// <summary>패널 필터 선택지. 기본값은 빈 배열.</summary>
    public IReadOnlyList<ListPanelFilterDto> PanelFilters { get; init; } = System.Array.Empty<ListPanelFilterDto>();

    /// <summary>패널 선택지. 기본값은 빈 배열.</summary>
    public IReadOnlyList<string> PanelChoices { get; init; } = System.Array.Empty<string>();
}
