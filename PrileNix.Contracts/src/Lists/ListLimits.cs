namespace PrileNix.Contracts.Lists;

/// <summary>Shared guards for relation-column projection, enforced on server (query) and client (renderer).</summary>
public static class ListLimits
{
    /// <summary>Maximum chain length for `University.Country.Code`-style paths.</summary>
    public const int MaxRelationDepth = 4;

    /// <summary>Maximum columns selected per list — plain or relation.</summary>
    public const int MaxColumns = 40;

    /// <summary>Maximum grouping dimensions per report — each nests the groups inside the last series group.</summary>
    public const int MaxGroupColumns = 3;

    /// <summary>Upper bound for a list/report request's page size — caps the query cost regardless of the client.</summary>
    public const int MaxPageSize = 500;

    /// <summary>Page sizes the grid offers (its upper end is `MaxPageSize`).</summary>
    public static readonly IReadOnlyList<int> PageSizes = [10, 20, 50, 100];

    /// <summary>Revisions of an arrangement layout; the server rejects snapshots it doesn't understand.</summary>
    public const int LayoutVersion = 1;

    /// <summary>Toolbar actions a layout may reference — the wire validator's resource bound.</summary>
    public const int MaxActions = 40;

    /// <summary>Longest accepted action key on the wire.</summary>
    public const int MaxActionKeyLength = 100;
}

/// <summary>
/// One column a client wants back: a property path, rendered per the column's own <c>ListFormat</c>.
/// An absent or wire-default <see cref="Width"/> means "use the column's default".
/// </summary>
public sealed record ListLayoutColumn(string Path, int? Width = null);
