/*
 * Loads order counts per status from the sales stats endpoint and draws them as a ring-shaped
 * chart. LoadAsync builds the query from the widget's period setting and optional warehouse
 * setting, fetches the counts and replaces _data with slices ready for display. BuildRenderTree
 * then reads _data, but first shows an error, a loading message or a no-data message if one
 * applies. The two methods share only _data, so the chart shows whatever the last completed load
 * produced.
 */
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Widgets;

/// <summary>Orders by status over a period.</summary>
public class OrdersByStatusWidget : DashboardWidgetBase
{
    /// <summary>
    /// Starts as an empty list, so rendering never meets null here, and an empty list shows the
    /// no-data message.
    /// </summary>
    private List<Slice> _data = [];

    /// <summary>
    /// The chart reads these properties by name through XName and YName in BuildRenderTree, so
    /// renaming Status or Count breaks the chart without a compile error.
    /// </summary>
    private sealed record Slice(string Status, int Count);

    protected override async Task LoadAsync()
    {
        // The period value is escaped because it goes into a query string as free text, and Period
        // is given last-30-days as its fallback.
        string url = "api/sales/stats/orders-by-status?period=" + Uri.EscapeDataString(Period("period", "last-30-days"));

        Guid? warehouse = Id("warehouse");
        // The warehouse filter is appended only when an id is present; a Guid formats as hex
        // digits and hyphens, so it needs no escaping.
        if (warehouse is { } id)
        {
            url += $"&warehouseId={id}";
        }

        List<OrderStatusCountDto> statuses = await Api.GetAsync<List<OrderStatusCountDto>>(url);
        // Each status enum is passed through L.Enum so the chart shows display text rather than
        // enum names, and the list is rebuilt rather than appended to.
        _data = [.. statuses.Select(c => new Slice(L.Enum(c.Status), c.Count))];
    }

    /// <summary>
    /// The branches are checked in a fixed order: an error wins over loading, and loading wins over
    /// an empty result, so a failed load shows its error even while Loading is set.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Error is not null)
        {
            // Sequence numbers are fixed per source position and not shared between branches,
            // which Blazor relies on when diffing one render against the next.
            __builder.OpenElement(0, "p"); __builder.AddAttribute(1, "class", "app-error"); __builder.AddContent(2, Error); __builder.CloseElement(); return;
        }

        if (Loading)
        {
            __builder.OpenElement(3, "p"); __builder.AddAttribute(4, "class", "app-message"); __builder.AddContent(5, L["Common.Loading"]); __builder.CloseElement(); return;
        }

        if (_data.Count == 0)
        {
            __builder.OpenElement(6, "p"); __builder.AddAttribute(7, "class", "app-message"); __builder.AddContent(8, L["Widget.NoData"]); __builder.CloseElement(); return;
        }

        __builder.OpenElement(9, "div"); __builder.AddAttribute(10, "class", "app-widget-chart");
        __builder.OpenComponent<global::Syncfusion.Blazor.Charts.SfAccumulationChart>(11);
        __builder.AddComponentParameter(12, "Theme", ChartTheme);
        __builder.AddComponentParameter(13, "Background", "transparent");
        __builder.AddComponentParameter(14, "Height", "100%");
        __builder.AddComponentParameter(15, "Width", "100%");
        __builder.AddComponentParameter(16, "EnableAnimation", false);
        __builder.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.AccumulationChartTooltipSettings>(18); __builder2.AddComponentParameter(19, "Enable", true); __builder2.CloseComponent(); __builder2.AddMarkupContent(20, "\n            ");
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.AccumulationChartLegendSettings>(21); __builder2.AddComponentParameter(22, "Visible", true); __builder2.CloseComponent(); __builder2.AddMarkupContent(23, "\n            ");
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.AccumulationChartSeriesCollection>(24);
            __builder2.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::Syncfusion.Blazor.Charts.AccumulationChartSeries>(26);
                __builder3.AddComponentParameter(27, "DataSource", _data);
                __builder3.AddComponentParameter(28, "XName", "Status");
                __builder3.AddComponentParameter(29, "YName", "Count");
                // An inner radius of 45% hollows out the centre, turning the pie into a ring.
                __builder3.AddComponentParameter(30, "InnerRadius", "45%");
                __builder3.AddComponentParameter(31, "Palettes", ChartPalette);
                __builder3.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // Data labels print each slice's Count on the chart itself, in addition to the
                    // tooltip enabled above.
                    __builder4.OpenComponent<global::Syncfusion.Blazor.Charts.AccumulationDataLabelSettings>(33); __builder4.AddComponentParameter(34, "Visible", true); __builder4.AddComponentParameter(35, "Name", "Count"); __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
