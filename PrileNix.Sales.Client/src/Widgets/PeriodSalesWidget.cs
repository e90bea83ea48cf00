/*
 * Shows the sales total for one period as a headline figure, with an optional up or down badge
 * against a comparison period, a summary line, and a column chart of the period's buckets.
 * LoadAsync reads the widget's measure, period and compare settings, posts a single stats request,
 * and stores both the response and the chart points. BuildRenderTree then draws from _stats,
 * _measure and _points. The grouping chosen from the period drives both the request and the bucket
 * labels, so the labels match the bucket size the server returns.
 */
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Widgets;

/// <summary>sales of one period with the change against the comparison period and a bar chart.</summary>
public class PeriodSalesWidget : DashboardWidgetBase
{
    /// <summary>
    /// Null until the first load returns; rendering treats null the same as loading.
    /// </summary>
    private SalesStatsResponse? _stats;
    /// <summary>
    /// Set in LoadAsync and read again while rendering, so the total, the average and the bars all
    /// use the same measure.
    /// </summary>
    private SalesMeasure _measure;
    private List<Point> _points = [];

    private sealed record Point(string Label, decimal Value);

    protected override async Task LoadAsync()
    {
        _measure = Choice("measure", SalesMeasure.Net);
        string period = Period("period", "this-month");
        StatsGrouping grouping = SalesWidgetText.AutoGrouping(period);

        // The compare flag falls back to true, so by default the request asks for a
        // previous-period comparison; the warehouse id is passed as it is, including when it is
        // null.
        _stats = await Api.PostAsync<SalesStatsResponse>("api/sales/stats/sales", new SalesStatsRequest(
            period,
            Flag("compare", true) ? SalesComparison.PreviousPeriod : SalesComparison.None,
            grouping,
            Id("warehouse")));

        // Only the current series' buckets become bars, and the comparison series feeds the badge
        // alone. Each bucket is labelled by its start according to the grouping and valued by the
        // chosen measure.
        _points = [.. _stats.Current.Buckets.Select(b => new Point(SalesWidgetText.Label(b.Start, grouping), SalesWidgetText.Value(b, _measure)))];
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Error is not null)
        {
            __builder.OpenElement(0, "p"); __builder.AddAttribute(1, "class", "app-error"); __builder.AddContent(2, Error); __builder.CloseElement(); return;
        }

        // The null check also covers any render that happens before a response exists.
        if (Loading || _stats is null)
        {
            __builder.OpenElement(3, "p"); __builder.AddAttribute(4, "class", "app-message"); __builder.AddContent(5, L["Common.Loading"]); __builder.CloseElement(); return;
        }

        decimal total = SalesWidgetText.Value(_stats.Current, _measure);
        // Any measure other than Gross uses the net average.
        decimal average = _measure == SalesMeasure.Gross ? _stats.Current.AverageGross : _stats.Current.AverageNet;

        __builder.OpenElement(6, "div"); __builder.AddAttribute(7, "class", "app-kpi");
        __builder.OpenElement(8, "span"); __builder.AddAttribute(9, "class", "app-kpi-value"); __builder.AddContent(10, SalesWidgetText.Money(total)); __builder.AddContent(11, " "); __builder.AddContent(12, L["Print.Currency"]); __builder.CloseElement();

        SalesSeries? comparison = _stats.Comparison;
        // The badge appears only when a comparison series came back and Change yields a value; a
        // null from Change hides it.
        if (comparison is not null && SalesWidgetText.Change(total, SalesWidgetText.Value(comparison, _measure)) is { } change)
        {
            // Zero counts as growth, so an unchanged total gets the success style and an up arrow.
            string css = change >= 0 ? "app-badge-success" : "app-badge-danger";
            // The hover title names the comparison range, not the current one, which is shown in
            // the line below.
            __builder.OpenElement(13, "span"); __builder.AddAttribute(14, "class", "app-badge " + css); __builder.AddAttribute(15, "title", L["Widget.ComparedWith", Range(comparison.From, comparison.To)]);
            __builder.AddContent(16, change >= 0 ? "▲" : "▼");
            __builder.AddContent(17, " ");
            // The sign is carried by the arrow alone, because the percentage is of the absolute
            // change: a change of -X shows as ▼ followed by Percent(X).
            __builder.AddContent(18, SalesWidgetText.Percent(Math.Abs(change)));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n    ");

        __builder.OpenElement(20, "div"); __builder.AddAttribute(21, "class", "app-message");
        __builder.AddContent(22, Range(_stats.Current.From, _stats.Current.To));
        __builder.AddMarkupContent(23, " · ");
        __builder.AddContent(24, L["Widget.Documents", _stats.Current.Documents]);
        __builder.AddMarkupContent(25, " · ");
        __builder.AddContent(26, L["Widget.Average", SalesWidgetText.Money(average)]);
        __builder.CloseElement();

        __builder.AddMarkupContent(27, "\n    ");
        __builder.OpenElement(28, "div"); __builder.AddAttribute(29, "class", "app-widget-chart");
        __builder.OpenComponent<global::Syncfusion.Blazor.Charts.SfChart>(30);
        __builder.AddComponentParameter(31, "Theme", ChartTheme);
        __builder.AddComponentParameter(32, "Background", "transparent");
        __builder.AddComponentParameter(33, "Palettes", ChartPalette);
        __builder.AddComponentParameter(34, "Height", "100%");
        __builder.AddComponentParameter(35, "Width", "100%");
        __builder.AddComponentParameter(36, "EnableAnimation", false);
        __builder.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // A category axis places the bars in list order by label text, and labels that would
            // overlap are hidden instead of drawn over each other.
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.ChartPrimaryXAxis>(38); __builder2.AddComponentParameter(39, "ValueType", global::Syncfusion.Blazor.Charts.ValueType.Category); __builder2.AddComponentParameter(40, "LabelIntersectAction", global::Syncfusion.Blazor.Charts.LabelIntersectAction.Hide); __builder2.CloseComponent(); __builder2.AddMarkupContent(41, "\n            ");
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.ChartTooltipSettings>(42); __builder2.AddComponentParameter(43, "Enable", true); __builder2.CloseComponent(); __builder2.AddMarkupContent(44, "\n            ");
            __builder2.OpenComponent<global::Syncfusion.Blazor.Charts.ChartSeriesCollection>(45);
            __builder2.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::Syncfusion.Blazor.Charts.ChartSeries>(47);
                __builder3.AddComponentParameter(48, "DataSource", _points);
                __builder3.AddComponentParameter(49, "XName", "Label");
                __builder3.AddComponentParameter(50, "YName", "Value");
                __builder3.AddComponentParameter(51, "Type", global::Syncfusion.Blazor.Charts.ChartSeriesType.Column);
                // .Value takes the text out of the localiser's result for use as the series name.
                __builder3.AddComponentParameter(52, "Name", L["Widget.Sales"].Value);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
