/*
 * Renders the filter panel for one date field with no saved filter sets and picks the custom
 * period in its dropdown. It then sets the start and end dates through the two date pickers.
 * OnChanged must report one value for that field, whose period joins both dates as ISO dates with
 * two dots between them.
 */
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using Syncfusion.Blazor.Calendars;

namespace PrileNix.Contracts.Client.Tests;

public class ListFilterPanelTests : ClientTest
{
    [Fact]
    public async Task A_custom_period_picked_one_date_after_the_other_is_applied()
    {
        var schema = new ListSchemaDto("docs", "Docs.Title", "Doc", new Dictionary<string, ListEntityDto>
        {
            ["Doc"] = new("E.Doc", [new("IssueDate", "F.IssueDate", ListFieldType.Date, null, null)], []),
        });
        // Holds the last list reported by OnChanged, and stays null if OnChanged never fires.
        IReadOnlyList<ListPanelValue>? changed = null;
        var cut = Render<ListFilterPanel>(p => p
            .Add(f => f.Schema, schema)
            .Add(f => f.State, new ListPanelState(new ListFilterSetsResponse([], null, null, false), null, []))
            .Add(f => f.ListKey, "docs")
            .Add(f => f.Fields, ["IssueDate"])
            .Add(f => f.OnChanged, values => changed = values));

        // Opens the period dropdown so its options are rendered.
        cut.Find(".app-filter-panel-field .e-ddl .e-input").Click();
        cut.FindAll(".app-filter-panel-field li").Single(li => li.TextContent == "Period.custom").Click();
        // A date chosen in a picker reaches the panel through the picker's ValueChanged.
        await cut.InvokeAsync(() => cut.FindComponents<SfDatePicker<DateTime?>>()[0].Instance.ValueChanged.InvokeAsync(new DateTime(2025, 3, 1)));
        // The second picker is the end date. changed keeps only the latest report, so the check
        // sees the state after both dates are set.
        await cut.InvokeAsync(() => cut.FindComponents<SfDatePicker<DateTime?>>()[1].Instance.ValueChanged.InvokeAsync(new DateTime(2025, 3, 31)));

        var value = Assert.Single(changed!);
        // Dates are written year-month-day, with the range marked by two dots.
        Assert.Equal(("IssueDate", "2025-03-01..2025-03-31"), (value.Path, value.Period));
    }
}
