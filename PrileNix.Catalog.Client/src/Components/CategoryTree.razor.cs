/*
 * Holds the tree's parameters and its own collapse state. `VisibleRows` flattens `Categories` into
 * indented display rows, and `Toggle` and `SelectAsync` handle the clicks wired up in the render
 * code.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Client;

namespace PrileNix.Catalog.Client.Components;

/// <summary>Kategori ağacı — katman açıp kapama, tıklama ile seçim.</summary>
public partial class CategoryTree : PluginComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<CategoryDto> Categories { get; set; } = [];
    [Parameter] public Guid? SelectedId { get; set; }
    [Parameter] public EventCallback<Guid?> SelectedIdChanged { get; set; }
    /// <summary>Null ise "Tüm ürünler" girdisi gösterilmez.</summary>
    [Parameter] public string? AllLabelKey { get; set; }

    /// <summary>
    /// Ids of collapsed nodes, kept only inside the component across renders and never reported to
    /// the parent.
    /// </summary>
    private readonly HashSet<Guid> _collapsed = new();

    private IEnumerable<(CategoryDto Row, int Level)> VisibleRows()
    {
        var depth = new Dictionary<Guid, int>();
        var hidden = new HashSet<Guid>();
        foreach (var c in Categories)
        {
            // Depth assumes a parent comes before its children in `Categories`. If it does not,
            // `GetValueOrDefault` returns 0, so the child is placed at level 1.
            var level = c.ParentId is { } p ? depth.GetValueOrDefault(p) + 1 : 0;
            depth[c.Id] = level;
            // Hiding cascades: a grandchild of a collapsed node is hidden because its parent is in
            // `hidden`, even though that parent is not itself collapsed.
            if (c.ParentId is { } pid && (hidden.Contains(pid) || _collapsed.Contains(pid)))
            {
                hidden.Add(c.Id);
                continue;
            }
            yield return (c, level);
        }
    }

    private void Toggle(Guid id)
    {
        // `Remove` returns false when the id is absent, so one call flips the state in either
        // direction.
        if (!_collapsed.Remove(id)) _collapsed.Add(id);
    }

    /// <summary>
    /// Selection is not stored here, so the highlight changes only after the parent passes the new
    /// `SelectedId` back in.
    /// </summary>
    private Task SelectAsync(Guid? id) => SelectedIdChanged.InvokeAsync(id);
}
