using System.Globalization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// One exported list: its columns, grouping levels and rule set, and how each cell,
/// heading and subtotal reads as text.
/// </summary>
public sealed class ListExportSheet(IStringLocalizer localizer, ListRuleSet rules, DateTime now)
{
    public IStringLocalizer Localizer => localizer;

    public required string Title { get; init; }
    public required CultureInfo Culture { get; init; }
    public required IReadOnlyList<ListExportColumn> Columns { get; init; }

    /// <summary>Whether a heading row is written when a grouping level changes.</summary>
    public bool GroupHeadings { get; init; }

    public required IReadOnlyList<ListExportColumn> Groups { get; init; }

    public bool CountInHeadings { get; init; } = true;

    public required IReadOnlyList<PrintField> Info { get; init; }

    /// <summary>Row position per field path, used when rules read other fields of the row.</summary>
    public required IReadOnlyDictionary<string, int> Places { get; init; }

    /// <summary>Subtotals of a level (or the grand total for -1) for the run that ends with the given row.</summary>
    public Func<int, object[], IEnumerable<ListExportTotal>>? Totals { get; init; }

    /// <summary>A column's own value, or nothing when the column has no place in the row.</summary>
    public static object? Value(object[] row, ListExportColumn column) =>
        column.Index >= 0 ? row[column.Index] : null;

    public bool HasHeadings => GroupHeadings && Groups.Count > 0;

    /// <summary>
    /// The style of every cell in a row: the row-wide rule result combined with each column's own.
    /// </summary>
    public (ListExportStyle[] Styles, ListRuleResult[] Resolved) Style(object[] row)
    {
        var styles = new ListExportStyle[Columns.Count];
        var resolved = new ListRuleResult[Columns.Count];

        // With no rules, every cell gets ListExportStyle.None and the resolved entries stay at
        // their default values.
        if (rules.IsEmpty)
        {
            Array.Fill(styles, ListExportStyle.None);

            return (styles, resolved);
        }

        // A null path asks for the row-wide result. LevelOf lets a rule read other fields of this
        // row, and a path missing from Places reads as null.
        var levels = rules.Resolve(null, LevelOf, now);

        for (var i = 0; i < Columns.Count; i++)
        {
            resolved[i] = rules.Resolve(Columns[i].Path, LevelOf, now);
            styles[i] = ListExportStyle.Of(levels, resolved[i]);
        }

        object? LevelOf(string? path) => path is not null && Places.TryGetValue(path, out var at) ? row[at] : null;

        return (styles, resolved);
    }

    /// <summary>
    /// The headings a row opens: one per level whose key turned, top-down, and every level below it.
    /// </summary>
    public IEnumerable<ListExportHeading> Headings(object[]? previous, object[] row)
    {
        if (!HasHeadings)
        {
            yield break;
        }

        // Only the first row has no previous row, and it opens a heading at every level.
        var changed = previous == null;

        for (var level = 0; level < Groups.Count; level++)
        {
            var column = Groups[level];
            // Once one level has turned, every level below it reopens even if its own key is
            // unchanged. The short-circuit means previous is only read when it is not null.
            changed = changed || !Equals(previous![column.Index], row[column.Index]);

            if (!changed)
            {
                continue;
            }

            var title = Text(column, row[column.Index], null);

            // An empty value still gets a visible heading, for example "Country: —".
            yield return new ListExportHeading(level, column.Header + ": " + (title.Length > 0 ? title : "—"));
        }
    }

    /// <summary>The subtotals that close with <paramref name="previous"/>: a run's own division first, then every one above it, ending in the grand total.</summary>
    public IEnumerable<ListExportTotal> Closing(object[]? previous, object[]? next)
    {
        if (Totals == null)
        {
            yield break;
        }

        if (previous != null)
        {
            // With no next row, every level closes (first = 0). Otherwise first starts past the
            // last level, so nothing closes unless a key differs.
            var first = next == null ? 0 : Groups.Count;

            for (var level = 0; next != null && level < Groups.Count; level++)
            {
                if (!Equals(previous[Groups[level].Index], next[Groups[level].Index]))
                {
                    first = level;
                    break;
                }
            }

            // Subtotals run innermost first. With two levels and a change at level 0, level 1
            // closes and then level 0.
            for (var level = Groups.Count - 1; level >= first; level--)
            {
                foreach (var total in Totals(level, previous))
                {
                    yield return total;
                }
            }
        }

        // The grand total comes only after the last row. With no rows at all, previous is null
        // here.
        if (next == null)
        {
            foreach (var total in Totals(-1, previous))
            {
                yield return total;
            }
        }
    }

    /// <summary>A subtotal cell's reading: a count is a whole number, anything else reads like the column's value.</summary>
    public string Text(ListExportColumn column, ListExportTotalCell cell) =>
        cell.IsCount ? ((decimal)cell.Value).ToString("N0", Culture) : Text(column, cell.Value, null);

    public string Text(ListExportColumn column, object? value, ListRuleResult? rule = null, bool shorten = false)
    {
        var full = Full(column, value, rule?.Format ?? ListValueFormat.Text);
        // Shortening applies only to the Thumbnail format. With the default limit of 30, a
        // 40-character value becomes its first 30 characters, trailing blanks trimmed, plus "…".
        var limit = rule?.MaxLength ?? 30;

        return shorten && rule?.Format == ListValueFormat.Thumbnail && full.Length > limit
            ? string.Concat(full.AsSpan(0, limit).TrimEnd(), "…")
            : full;
    }

    /// <summary>
    /// Arm order matters: the format-specific DateTime and decimal arms must come before the
    /// general ones, or they would never match.
    /// </summary>
    private string Full(ListExportColumn column, object? value, ListValueFormat format) => value switch
    {
        null => "",
        DateTime when format is ListValueFormat.Date => ((DateTime)value).ToString("d", Culture),
        DateTime when format is ListValueFormat.DateTime => ((DateTime)value).ToString("g", Culture),
        DateTime when format is ListValueFormat.Time => ((DateTime)value).ToString("t", Culture),
        decimal when format is ListValueFormat.Integer => ((decimal)value).ToString("N0", Culture),
        decimal when format is ListValueFormat.Currency => ((decimal)value).ToString("N2", Culture),
        decimal when format is ListValueFormat.Volume => ((decimal)value).ToString("N4", Culture),
        decimal => ((decimal)value).ToString(column.Field.Format ?? "N2", Culture),
        DateTime => ((DateTime)value).ToString(column.Field.Format is null or "g" ? "g" : column.Field.Format, Culture),
        bool => (string)localizer[(bool)value ? "Common.Yes" : "Common.No"],
        string text => column.Field.ValuePrefix is { } prefix && text.Length > 0
            ? (string)localizer[prefix + text]
            : text,
        _ => value.ToString() ?? ""
    };
}
