using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// Shared state of one list's checked rows: it survives paging, sorting and re-queries, and every consumer
/// reads the same rows. Insertion order is click order.
/// </summary>
public sealed class ListSelection
{
    private readonly OrderedDictionary<Guid, ListRow> _rows = [];
    private IReadOnlyList<ListRow> _page = [];

    public event Action? Changed;

    public int Count => _rows.Count;
    public IReadOnlyList<ListRow> Rows => [.. _rows.Values];
    public IReadOnlyList<Guid> Ids => [.. _rows.Keys];
    /// <summary>The rows on screen right now — the header checkbox toggles exactly these.</summary>
    public IReadOnlyList<ListRow> Page => _page;
    /// <summary>
    /// An empty page is never "selected", so the header checkbox stays clear when there are no
    /// rows.
    /// </summary>
    public bool PageSelected => _page.Count > 0 && _page.All(r => _rows.ContainsKey(r.Id));

    public bool Contains(Guid id) => _rows.ContainsKey(id);

    public void Set(ListRow row, bool selected)
    {
        // Rows with Guid.Empty are never stored. Changed fires only when the set actually changes.
        // TryAdd keeps the first row object and its click position for an id.
        if (row.Id != Guid.Empty && (selected ? _rows.TryAdd(row.Id, row) : _rows.Remove(row.Id)))
        {
            Changed?.Invoke();
        }
    }

    public void Toggle(ListRow row) => Set(row, !Contains(row.Id));
    public void Remove(Guid id)
    {
        if (_rows.Remove(id))
        {
            Changed?.Invoke();
        }
    }

    public void SetPage(bool selected) => SetMany(_page, selected);
    public void SetMany(IEnumerable<ListRow> rows, bool selected)
    {
        var changed = false;
        foreach (var row in rows.Where(r => r.Id != Guid.Empty))
        {
            // A single Changed is raised for the whole batch, not one per row.
            changed |= selected ? _rows.TryAdd(row.Id, row) : _rows.Remove(row.Id);
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        if (_rows.Count > 0)
        {
            _rows.Clear();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Raises Changed even when the selection is untouched, because PageSelected can differ for the
    /// new page.
    /// </summary>
    internal void ShowPage(IReadOnlyList<ListRow> rows)
    {
        _page = rows;
        Changed?.Invoke();
    }
}
