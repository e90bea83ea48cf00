using System.Text.Json;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

public partial class ConfigurableGrid : PluginComponentBase
{
    private sealed record QueryResult (long Total, List<Dictionary<string, JsonElement>> Rows);

    /// <summary>
    /// A cell's content: the value formatted by its rule, with the rule's icon and badge.
    /// A text value longer than the rule's MaxLength (30 by default) is shortened and keeps
    /// its full text as the tooltip.
    /// </summary>
    private RenderFragment Display (IDictionary<string, object> row, Column column) => builder =>
    {
        var value = RowValue(row, column.Path);
        var rule = Resolve(column.Path, row);
        string text;
        var prefix = column.Field.ValuePrefix;
        // A prefixed value is shown translated, and the rule's format is ignored.
        if (prefix != null && value != null) text = L[prefix + value].Value;
        else text = FormatValue(column, value, rule?.Format ?? ListValueFormat.Default);
        // Only Text-format values are shortened. With MaxLength 30, a 45-character text shows its
        // first 30 characters, end-trimmed, plus "…".
        var shown = rule is { Format: ListValueFormat.Text } && text.Length > (rule.MaxLength ?? 30)
            ? text[..(rule.MaxLength ?? 30)].TrimEnd() + "…"
            : text;
        var seq = 0;
        if (rule?.Icon is { } icon && icon != ListRuleIcon.None)
        {
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "app-rule-icon app-rule-icon-" + icon.ToString().ToLowerInvariant());
            builder.AddAttribute(seq++, "aria-hidden", "true");
            builder.AddContent(seq++, IconGlyph(icon));
            builder.CloseElement();
        }

        builder.OpenElement(seq++, "span");
        // An empty cell gets no badge class.
        if (rule?.Badge is { } badge && shown.Length > 0)
            builder.AddAttribute(seq++, "class",
                                 "app-badge" + (badge == ListRuleColor.Default ? "" : " app-badge-" + Name(badge)));
        if (shown != text)
            builder.AddAttribute(seq++, "title", text);
        builder.AddContent(seq++, shown);
        builder.CloseElement();
    };

    /// <summary>
    /// Loads the list's layouts and shows the effective one. When the user returns to this
    /// page, the stored grid state is restored over it: sort, page size, grouping and scroll.
    /// </summary>
    private async Task LoadLayoutsAsync ()
    {
        _layouts = await Api.GetAsync<ListLayoutsResponse>("api/lists/" + ListKey + "/layouts");
        var layout = _layouts.Effective;
        // Restores only while nothing has been restored yet. Stored state is loaded only when
        // ConsumeReturn reports a return to this page.
        if (_restore == null && Trail.ConsumeReturn(Navigation.Uri) && await LoadStateAsync() is { } state)
        {
            _restore = state;
            _scrollPending = state.Scroll > 0;
            // The with-copy leaves _layouts.Effective unchanged. The stored sort always replaces
            // the layout's sort.
            var restored = layout with
            {
                Sort = state.Sort,
                // A stored page size outside ListLimits.PageSizes falls back to the layout's page
                // size.
                PageSize = ListLimits.PageSizes.Contains(state.PageSize) ? state.PageSize : layout.PageSize,
                Group = state.Group is { Count: > 0 } ? state.Group : layout.Group
            };
            layout = restored;
        }
        Show(layout, false);
    }
}
