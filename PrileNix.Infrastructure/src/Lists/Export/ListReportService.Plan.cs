using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Lists.Export;

public sealed partial class ListReportService
{
    /// <summary>
    /// The definition as this user may run it: columns, groups, sort and rules resolved against the
    /// list, and what could not be resolved listed in <see cref="Plan.Removed"/>. The report's own
    /// filter is joined by AND with the list's current one when it asks for that.
    /// </summary>
    private Plan Prepare(ListReportDefinition definition, ListFilter? listFilter, ListReportUser user)
    {
        var permissions = user.Permissions;
        var model = _lists.Model;
        var list = _lists.GetList(model, definition.ListKey, permissions);

        // Sort and rules follow the rules of a saved layout; its removed list starts ours.
        var (layout, dropped) = model.Normalize(list, new ListLayout(list.Key, [], definition.Sort ?? [], Rules: definition.Rules), permissions);
        var removed = dropped.ToList();

        var columns = new List<(ListReportColumn, ResolvedListPath)>();
        foreach (var column in definition.Columns ?? [])
        {
            if (column is null || !model.TryResolve(list, column.Path ?? "", permissions, out var path))
            {
                removed.Add(column?.Path ?? "");
                continue;
            }
            if (columns.Count >= 40 || columns.Any(c => Same(c.Item2.Path, path.Path)))
                continue;
            var aggregates = (column.Aggregates ?? []).Where(a => Allowed(a, path)).Distinct().ToList();
            columns.Add((new ListReportColumn(path.Path, column.Width is { } width ? Math.Clamp(width, 40, 1000) : null, aggregates), path));
        }
        if (columns.Count == 0)
            throw new DomainException("list_layout_empty");

        var groups = new List<(ResolvedListPath, ListGroupPeriod)>();
        foreach (var group in definition.Groups ?? [])
        {
            if (group is null || !model.TryResolve(list, group.Path ?? "", permissions, out var path))
            {
                removed.Add(group?.Path ?? "");
                continue;
            }
            if (groups.Count >= 3 || groups.Any(g => Same(g.Item1.Path, path.Path)))
                continue;
            groups.Add((path, Enum.IsDefined(group.Period) ? group.Period : ListGroupPeriod.Value));
        }

        var used = definition.UseListFilter ? listFilter : null;
        var filter = definition.Filter is null ? used
            : used is null ? definition.Filter
            : new ListFilter { Logic = "and", Children = [definition.Filter, used] };
        // A filter on a column the user cannot see is reported here and refused when the report runs.
        removed.AddRange(Paths(filter).Where(p => !ListPanel.IsSpecial(p) && !model.TryResolve(list, p, permissions, out _)));

        var normalized = new ListReportDefinition
        {
            ListKey = list.Key,
            Filter = definition.Filter,
            UseListFilter = definition.UseListFilter,
            Rules = layout.Rules?.ToList(),
            Columns = columns.Select(c => c.Item1).ToList(),
            Groups = groups.Select(g => new ListReportGroup(g.Item1.Path, g.Item2)).ToList(),
            Sort = layout.Sort.ToList(),
            Details = definition.Details,
            ShowCount = definition.ShowCount,
            Orientation = Enum.IsDefined(definition.Orientation) ? definition.Orientation : ListExportOrientation.Portrait,
        };
        return new Plan(list, normalized, removed, columns, groups, ListRuleSet.Compile(layout.Rules ?? []), filter, permissions);
    }

    /// <summary>
    /// Counts go on any column, the rest on the fields the list offers them for (its summable
    /// numbers); down a link only the lowest and the highest, since every listed row repeats the
    /// linked row's value.
    /// </summary>
    private static bool Allowed(ListAggregate aggregate, ResolvedListPath path) =>
        aggregate == ListAggregate.Count
        || path.Field.Aggregates?.Contains(aggregate) == true
           && (!ListAggregation.IsRelated(path.Path) || aggregate is ListAggregate.Min or ListAggregate.Max);
}
