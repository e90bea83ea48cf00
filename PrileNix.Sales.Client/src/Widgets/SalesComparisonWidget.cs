/*
 * Loads sales totals for a selected period and one comparison period, then renders them as a KPI
 * tile with two overlaid line series. LoadAsync reads the widget settings and posts one stats
 * request. It then merges both periods' bucket lists into one index-aligned point list.
 * BuildRenderTree reads _stats, _points and _measure to draw the difference, a percent badge, both
 * totals and the chart. It shows the loading text until a response with a comparison period is
 * stored.
 */
using System.Linq;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Widgets;

// Dashboard tile comparing the selected period with a comparison period.
// It shows the overall change in money and percent. It also draws both
// periods over each other along the same bucket axis. The comparison is
// the previous year when that is chosen. Otherwise it is the previous
// period of the same length.
public class SalesComparisonWidget : DashboardWidgetBase
{
    /// <summary>
    /// Null until the first load finishes. The render guards it with ?., and the name properties
    /// assume it is already set.
    /// </summary>
    private SalesStatsResponse _stats = null!;
    /// <summary>
    /// Holds one entry per bucket index across both periods. Both chart series read this same list,
    /// which is what lines them up.
    /// </summary>
    private List<Point> _points = new();
    /// <summary>
    /// Set in LoadAsync and reused at render, so the totals, the difference and the chart values
    /// all use one measure.
    /// </summary>
    private SalesMeasure _measure;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Error is not null)
        {
            __builder.OpenElement(0, "p"); __builder.AddAttribute(1, "class", "app-error"); __builder.AddContent(2, Error); __builder.CloseElement();
        }
        else if (Loading || _stats?.Comparison is null)
        {
            // The difference needs both periods, so a response without a comparison keeps showing
            // the loading text.
            __builder.OpenElement(3, "p"); __builder.AddAttribute(4, "class", "app-message"); __builder.AddContent(5, (string)L["Common.Loading"]); __builder.CloseElement();
        }
        else
        {
            // Each period is reduced to one total for the chosen measure. The difference and the
            // badge both derive from these two numbers.
            var current = SalesWidgetText.Value(_stats.Current, _measure);
            var previous = SalesWidgetText.Value(_stats.Comparison, _measure);

            __builder.OpenElement(6, "div"); __builder.AddAttribute(7, "class", "app-kpi");
            __builder.OpenElement(8, "span"); __builder.AddAttribute(9, "class", "app-kpi-value");
            // Zero or a gain gets a "+" prefix, and a loss gets none here. For current 1200 and
            // previous 1000 this writes "+", then Money(200), then the currency text.
            __builder.AddContent(10, current - previous >= 0 ? "+" : ""); __builder.AddContent(11, SalesWidgetText.Money(current - previous)); __builder.AddContent(12, " "); __builder.AddContent(13, (string)L["Print.Currency"]);
            __builder.CloseElement();
            // The badge is skipped when Change returns no value. The percent is passed through
            // Math.Abs, so the direction shows only in the arrow and the success or danger class.
            if (SalesWidgetText.Change(current, previous) is { } change)
            {
                __builder.OpenElement(14, "span"); __builder.AddAttribute(15, "class", "app-badge " + (change >= 0 ? "app-badge-success" : "app-badge-danger"));
                __builder.AddContent(16, change >= 0 ? "▲" : "▼"); __builder.AddContent(17, " "); __builder.AddContent(18, SalesWidgetText.Percent(Math.Abs(change)));
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.AddMarkupContent(19, "\n    ");
            __builder.OpenElement(20, "div"); __builder.AddAttribute(21, "class", "app-message");
            __builder.AddContent(22, CurrentName); __builder.AddContent(23, ": "); __builder.AddContent(24, SalesWidgetText.Money(current));
            __builder.AddMarkupContent(25, " · "); __builder.AddContent(26, ComparisonName); __builder.AddContent(27, ": "); __builder.AddContent(28, SalesWidgetText.Money(previous));
            __builder.CloseElement();

            __builder.AddMarkupContent(29, "\n    ");
            __builder.OpenElement(30, "div"); __builder.AddAttribute(31, "class", "app-widget-chart");

            __builder.OpenComponent<Syncfusion.Blazor.Charts.SfChart>(32);
            __builder.AddComponentParameter(33, "Theme", ChartTheme);
            __builder.AddComponentParameter(34, "Background", "transparent");
            __builder.AddComponentParameter(35, "Palettes", (string[])(ChartPalette));
            __builder.AddComponentParameter(36, "Height", "100%");
            __builder.AddComponentParameter(37, "Width", "100%");
            __builder.AddComponentParameter(38, "EnableAnimation", (bool)(false));
            __builder.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<Syncfusion.Blazor.Charts.ChartPrimaryXAxis>(40);
                // On a category axis points sit by Label in list order, not by date, so both
                // periods share one axis. Labels that would overlap are hidden.
                __builder2.AddComponentParameter(41, "ValueType", global::Syncfusion.Blazor.Charts.ValueType.Category);
                __builder2.AddComponentParameter(42, "LabelIntersectAction", global::Syncfusion.Blazor.Charts.LabelIntersectAction.Hide);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(43, "\n            ");

                __builder2.OpenComponent<Syncfusion.Blazor.Charts.ChartTooltipSettings>(44);
                __builder2.AddComponentParameter(45, "Enable", (bool)(true));
                // The shared tooltip lists both series at the hovered bucket, so the current and
                // comparison values read side by side.
                __builder2.AddComponentParameter(46, "Shared", (bool)(true));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(47, "\n            ");

                __builder2.OpenComponent<Syncfusion.Blazor.Charts.ChartLegendSettings>(48);
                __builder2.AddComponentParameter(49, "Visible", (bool)(true));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(50, "\n            ");

                __builder2.OpenComponent<Syncfusion.Blazor.Charts.ChartSeriesCollection>(51);
                __builder2.AddAttribute(52, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<Syncfusion.Blazor.Charts.ChartSeries>(53);
                    // The current period is drawn as a solid line with markers. Indexes where it
                    // is null get no point.
                    __builder3.AddComponentParameter(54, "DataSource", (global::System.Collections.Generic.IEnumerable<object>)(_points));
                    __builder3.AddComponentParameter(55, "XName", "Label");
                    __builder3.AddComponentParameter(56, "YName", "Current");
                    __builder3.AddComponentParameter(57, "Type", Syncfusion.Blazor.Charts.ChartSeriesType.Line);
                    __builder3.AddComponentParameter(58, "Width", (double)(2d));
                    __builder3.AddComponentParameter(59, "Name", (string)(CurrentName));
                    __builder3.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<Syncfusion.Blazor.Charts.ChartMarker>(61);
                        __builder4.AddComponentParameter(62, "Visible", (bool)(true));
                        __builder4.AddComponentParameter(63, "Width", (double)(5d));
                        __builder4.AddComponentParameter(64, "Height", (double)(5d));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(65, "\n                ");

                    __builder3.OpenComponent<Syncfusion.Blazor.Charts.ChartSeries>(66);
                    // The comparison reads Previous from the same list and is drawn dashed, so the
                    // two lines differ by more than color.
                    __builder3.AddComponentParameter(67, "DataSource", (global::System.Collections.Generic.IEnumerable<object>)(_points));
                    __builder3.AddComponentParameter(68, "XName", "Label");
                    __builder3.AddComponentParameter(69, "YName", "Previous");
                    __builder3.AddComponentParameter(70, "Type", Syncfusion.Blazor.Charts.ChartSeriesType.Line);
                    __builder3.AddComponentParameter(71, "Width", (double)(2d));
                    __builder3.AddComponentParameter(72, "DashArray", "5,3");
                    __builder3.AddComponentParameter(73, "Name", (string)(ComparisonName));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));

            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Labels the legend and the summary line with each period's From and To dates.
    /// </summary>
    private string CurrentName => DashboardWidgetBase.Range(_stats.Current.From, _stats.Current.To);
    /// <summary>
    /// The ! relies on BuildRenderTree reaching this only after it has seen a non-null Comparison.
    /// </summary>
    private string ComparisonName => DashboardWidgetBase.Range(_stats.Comparison!.From, _stats.Comparison.To);

    protected override async Task LoadAsync()
    {
        // The defaults passed here are Net, daily buckets and the previous period.
        _measure = Choice("measure", SalesMeasure.Net);
        var grouping = Choice("grouping", StatsGrouping.Day);
        var compareTo = Choice("compareTo", SalesComparison.PreviousPeriod);
        // Any comparison choice other than PreviousYear is sent as PreviousPeriod, so the request
        // carries only one of these two. The period defaults to "this-month".
        _stats = await Api.PostAsync<SalesStatsResponse>("api/sales/stats/sales",
            new SalesStatsRequest(Period("period", "this-month"), compareTo == SalesComparison.PreviousYear ? SalesComparison.PreviousYear : SalesComparison.PreviousPeriod, grouping,
                Id("warehouse")));

        var current = _stats.Current.Buckets;
        // Without a comparison this side is empty, so every point gets a null Previous.
        var previous = _stats.Comparison?.Buckets ?? Array.Empty<SalesStatsBucket>();
        // Pads to the longer period. Take a 28-day current month against a 31-day previous one:
        // that gives 31 points, and indexes 28 to 30 get labels "#29" to "#31", a null Current and
        // the previous values.
        _points = Enumerable.Range(0, Math.Max(current.Count, previous.Count))
            .Select(i => new Point(
                i < current.Count ? SalesWidgetText.Label(current[i].Start, grouping) : $"#{i + 1}",
                i < current.Count ? SalesWidgetText.Value(current[i], _measure) : null,
                i < previous.Count ? SalesWidgetText.Value(previous[i], _measure) : null))
            .ToList();
    }

    // A side is null where its period has fewer buckets than the other.
    // The chart draws no point there.
    private sealed record Point(string Label, decimal? Current, decimal? Previous);
}
