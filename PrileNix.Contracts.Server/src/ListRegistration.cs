using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Server;

/// <summary>A saved list (user-facing grid) declared in code.</summary>
public sealed class ListRegistration
{
    public required string Key { get; init; }
    public required string RootEntity { get; init; }
    public required string TitleKey { get; init; }
    public string? Permission { get; init; }
    public List<ListLayoutColumn> Columns { get; } = [];
    public List<ListSort> Sort { get; } = [];
    /// <summary>
    /// Grids show 20 rows per page unless this is changed.
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>Paths the grid needs even though they are not shown as columns.</summary>
    public List<string> RequiredPaths { get; } = [];
    public List<string> PanelFields { get; } = [];
    public List<ListPanelFilterRegistration> PanelFilters { get; } = [];
    /// <summary>
    /// Choices match ignoring case, whereas PanelFields is a plain list that keeps order and
    /// duplicates.
    /// </summary>
    public HashSet<string> PanelChoices { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>System-defined row emphasis rules.</summary>
    public List<ListRule> Rules { get; } = [];
}
