/*
 * Serves each grid read. The grid's request becomes a list query: sort aliases are mapped to
 * paths, up to three distinct group columns are placed first in the sort, and filters are
 * combined. The last sort, group, filter and total are remembered and the grid state is saved. The
 * query is posted to the list's endpoint, and the rows come back grouped locally and counted if
 * asked.
 */
using System.Dynamic;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

public partial class ConfigurableGrid : PluginComponentBase
{
    private async Task<object> ReadAsync(DataManagerRequest request)
    {
        // A Take of zero or less falls back to the layout's page size.
        int take = request.Take > 0 ? request.Take : _layout.PageSize;
        _lastPageSize = take; // the real page size, for the saved state and virtualisation

        // Sorts on names with no known path are dropped.
        _lastSort = (request.Sorted ?? [])
            .Select(s => (Path: s.Name is null ? null : _pathByAlias.GetValueOrDefault(s.Name), s.Direction))
            .Where(s => s.Path is not null)
            .Select(s => new ListSort(s.Path!, string.Equals(s.Direction, "descending", StringComparison.OrdinalIgnoreCase)))
            .ToList() ?? [];
        _lastGroup = (request.Group ?? []).OfType<string>().Distinct().Take(3).ToList();
        _groupAliases = _lastGroup.Select(ListRow.Alias).ToArray();

        // Grouping is a sort: the group paths go first, so the groups come back contiguous.
        List<ListSort> sort = _lastGroup.Select(g => new ListSort(g)).Concat(_lastSort.Where(s => !_lastGroup.Contains(s.Path))).ToList();
        var query = new ListQueryRequest
        {
            Columns = QueryPaths(),
            Filter = Combine(request.Where is { Count: > 0 } where ? where.Select(Map).OfType<ListFilter>().ToList() : []),
            Skip = request.Skip,
            Take = take,
            Sort = sort
        };
        _lastFilter = query.Filter;
        // The page number is 1-based: skip 40 with take 20 gives page 3.
        SaveState(new GridState(_lastSort.ToList(), take, request.Skip / Math.Max(1, take) + 1, Leaves(request.Where).ToList(), 0, _lastGroup.ToList()));

        var rows = new List<ExpandoObject>();
        long total = 0;
        // Rows and total stay empty and zero unless the post returns.
        await TryAsync(async () =>
        {
            var page = await Api.PostAsync<QueryResult>($"api/lists/{_layout.ListKey}/query", query, CancellationToken.None);
            rows = page.Rows.Select(ToRow).ToList();
            total = page.Total;
        });
        _lastTotal = total; // the export dialog's row count

        ShowSelectionPage(rows);
        // The saved scroll position is restored only once, on the first read after it was flagged
        // pending.
        if (_scrollPending && _restore is { } saved)
        {
            _scrollPending = false;
            ScrollLaterAsync(saved.Scroll);
        }

        System.Collections.IEnumerable data = rows;
        if (request.Group is { Count: > 0 } groups)
            foreach (var group in groups)
                data = DataUtil.Group<ExpandoObject>(data, group, request.Aggregates ?? [], 0, request.GroupByFormatter ?? new Dictionary<string, string>(), false, false);

        // Count is an int, so a larger total is clamped to int.MaxValue.
        return request.RequiresCounts ? new DataResult { Result = data, Count = (int)Math.Min(total, int.MaxValue) } : data;
    }
}
