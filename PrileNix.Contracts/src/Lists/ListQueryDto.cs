using System.Collections.Generic;

namespace PrileNix.Contracts.Lists;

/// <summary>/api/v1/lists/query 요청 — 패널 행 조회.</summary>
public sealed class ListQueryRequest
{
    /// <summary>대상 컬럼 (필드·집계·중첩 경로).</summary>
    public List<string> Columns { get; set; } = new();

    /// <summary>
    /// Defaults give the first 20 rows. Skip 40 with Take 20 returns rows 41 to 60.
    /// </summary>
    public int Take { get; set; } = 20;
    public int Skip { get; set; } = 0;
    public List<ListSort> Sort { get; set; } = new();

    /// <summary>쿼리 시점 필터 트리.</summary>
    public ListFilter? Filter { get; set; }
}

/// <summary>
/// 필터 노드 — Path / Operator / Value(s) / Logic / Children.
/// </summary>
public sealed class ListFilter
{
    /// <summary>
    /// A node carries either one Value or a Values list. Logic combines the Children nodes.
    /// </summary>
    public string? Path { get; set; }
    public string? Operator { get; set; }
    public string? Value { get; set; }
    public List<string>? Values { get; set; }
    public string? Logic { get; set; }
    public List<ListFilter>? Children { get; set; }
}

/// <summary>
/// 반환 행 — 각 셀은 object?, 링크 정보는 컬럼명+"@link" 형제 키로 동봉.
/// 행 식별자는 "$id" 키.
/// </summary>
public sealed record ListQueryResponse(
    long Total,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows)
{
    /// <summary>링크 정보를 담는 행 키 접미사.</summary>
    public const string LinkSuffix = "@link";
    /// <summary>
    /// Row key for the row identifier, stored beside the column keys in each row.
    /// </summary>
    public const string IdKey = "$id";

    /// <summary>컬럼 경로의 링크 정보가 담긴 행 키.</summary>
    public static string LinkKey(string path) => path + LinkSuffix;
}
