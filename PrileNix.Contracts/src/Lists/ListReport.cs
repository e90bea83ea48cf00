namespace PrileNix.Contracts.Lists;

/// <summary>
/// A printable grid over a list: the rows of a list that currently stands, in a set
/// of columns the writer picks, grouped and aggregated.
/// </summary>
public sealed class ListReportDefinition
{
    /// <summary>The list it prints.</summary>
    public string ListKey { get; set; } = "";

    /// <summary>
    /// Null unless a caller sets one; the definition gives it no default.
    /// </summary>
    public ListFilter? Filter { get; set; }
    /// <summary>
    /// Unlike Details and ShowCount, this has no initializer, so a new definition starts with it
    /// false.
    /// </summary>
    public bool UseListFilter { get; set; }

    /// <summary>What to cut from it on top of that, as a saved list may.</summary>
    public List<ListRule>? Rules { get; set; }

    /// <summary>The columns, in the order they appear, left to right.</summary>
    public List<ListReportColumn> Columns { get; set; } = [];

    /// <summary>Outermost first; no groups give one line per row.</summary>
    public List<ListReportGroup> Groups { get; set; } = [];

    /// <summary>The order of the lines, within each group and for the rows of a
    /// list that nothing groups.</summary>
    public List<ListSort> Sort { get; set; } = [];

    /// <summary>Show the rows of the finest group, when there are groups.</summary>
    public bool Details { get; set; } = true;

    /// <summary>Show how many there are, in the heading or with the totals.</summary>
    public bool ShowCount { get; set; } = true;

    /// <summary>
    /// No initializer is given, so an unset orientation is the enum's zero member rather than any
    /// choice made here.
    /// </summary>
    public ListExportOrientation Orientation { get; set; }
}

/// <summary>
/// A column. When there are groups, it also carries the aggregations computed over
/// the rows in the group; the path may reach down a link, which names rows of that
/// list rather than the ones being listed.
/// </summary>
/// <param name="Path">The column, as a report is made in it.</param>
/// <param name="Width">The column's width; unset, left to the layout.</param>
/// <param name="Aggregates">Computed over the rows of each group.</param>
public sealed record ListReportColumn(
    string Path,
    int? Width = null,
    IReadOnlyList<ListAggregate>? Aggregates = null);

/// <summary>
/// One level of grouping, by a column.
/// </summary>
/// <param name="Path">The column, as a report is made in it.</param>
/// <param name="Period">How finely to split it.</param>
public sealed record ListReportGroup(string Path, ListGroupPeriod Period = ListGroupPeriod.Value);

/// <summary>What a column may be aggregated by.</summary>
public static class ListAggregation
{
    /// <summary>A column reached down a link names rows of that list rather than the ones being listed.</summary>
    public static bool IsRelated(string path) => path.Contains('.', StringComparison.Ordinal);

    /// <summary>The lowest, the highest and the number of the rows that are there.</summary>
    private static readonly ListAggregate[] OfRelated =
        [ListAggregate.Min, ListAggregate.Max, ListAggregate.Count];
}
