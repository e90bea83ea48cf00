namespace PrileNix.Contracts.Lists;

/// <summary>
/// A static grid view of a list as it currently stands: the columns, in the chosen
/// order and width, the groups with their aggregations, the raw rows behind them.
/// </summary>
/// <param name="Columns">The columns, left to right; each cell answers at the
/// same index.</param>
/// <param name="Lines">What the page shows, in order: the rows of a list that
/// groups nothing, or of the deepest shown level, and the total lines above those,
/// outermost first.</param>
/// <param name="Rows">How many rows the list holds, past any cap.</param>
/// <param name="Truncated">The view is not the whole list.</param>
/// <param name="Removed">What was dropped and why, so the gap never reads as a row
/// that went missing.</param>
public sealed record ListReportPreview(
    string Title,
    IReadOnlyList<ListReportField> Fields,
    IReadOnlyList<ListReportHeader> Columns,
    IReadOnlyList<ListReportRow> Lines,
    long Rows,
    bool Truncated,
    IReadOnlyList<string> Removed);

/// <summary>A fact above the grid: a label and its value.</summary>
public sealed record ListReportField(string Label, string Value);

/// <summary>A column: its title and whether its values align to the right edge.</summary>
public sealed record ListReportHeader(string Label, bool Right);

/// <summary>A line of the grid: its cells, its heading, its level and whether it is a total.</summary>
public sealed record ListReportRow(
    IReadOnlyList<ListReportCell> Cells,
    string? Heading,
    int Level,
    bool Total);

/// <summary>One cell: its text and, on the screen, its colours.</summary>
public sealed record ListReportCell(
    string Text,
    string? Color = null,
    string? Background = null,
    bool Bold = false,
    bool Italic = false);
