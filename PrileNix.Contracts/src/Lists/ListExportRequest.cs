using System.Collections.Generic;

namespace PrileNix.Contracts.Lists;

/// <summary>/api/v1/lists/export 요청.</summary>
public sealed class ListExportRequest
{
    /// <summary>
    /// Left unset, Format is the enum's zero value.
    /// </summary>
    public ListExportFormat Format { get; set; }
    public List<ListLayoutColumn> Columns { get; set; } = new();
    public List<ListSort> Sort { get; set; } = new();

    /// <summary>그룹 키 경로.</summary>
    public List<string> Group { get; set; } = new();
    /// <summary>
    /// Group headings are on unless turned off.
    /// </summary>
    public bool GroupHeadings { get; set; } = true;
    public string? Language { get; set; }

    /// <summary>쿼리 시점 필터 트리 (query 와 동일).</summary>
    public ListFilter? Filter { get; set; }

    /// <summary>보고서 스타일 규칙.</summary>
    public List<ListRule>? Rules { get; set; }

    /// <summary>내보내기 방향.</summary>
    public ListExportOrientation Orientation { get; set; }
}
