/*
 * Shows the outstanding settlement amount of one kind as a column chart over five age buckets.
 * LoadAsync reads the 'kind' choice and fetches one AgingDto for it. It picks a five-colour
 * palette from the effective theme and turns the DTO into five Point rows in _points.
 * BuildRenderTree then renders an error, a loading message, or the total with the kind's label
 * above a Syncfusion column chart bound to _points. The chart branch relies on LoadAsync having
 * filled both _aging and _points.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Charts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Widgets;

/// <summary>Dashboard-widget: ouderdom van vorderingen – staafdiagram over ouderdomsklassen.</summary>
public class AgingWidget : DashboardWidgetBase
{
    /// <summary>
    /// Stays null until a load returns it, and rendering treats null the same as still loading.
    /// </summary>
    private AgingDto? _aging;
    /// <summary>
    /// Kept after loading so the label under the total names the kind whose figures were actually
    /// fetched.
    /// </summary>
    private SettlementKind _kind;
    private List<Point> _points = [];

    protected override async Task LoadAsync()
    {
        // Reads the widget's 'kind' choice, with SettlementKind.Receivable given as the fallback
        // argument.
        _kind = Choice("kind", SettlementKind.Receivable);
        // The enum is interpolated by its name, so the query ends in e.g. kind=Receivable.
        _aging = await Api.GetAsync<AgingDto>($"api/finance/stats/aging?kind={_kind}");

        // Every arm yields exactly five colours, read by index 0–4 below in bucket order. "winter"
        // and "christmas" share one palette, and any other theme name falls to the last arm.
        // Adding a bucket needs a sixth colour in every arm.
        var themePalette = Themes.Effective switch
        {
            "spring" => new[] { "#8fcdaa", "#f7d488", "#f3b78f", "#f29d9d", "#d97f95" },
            "autumn" => new[] { "#7d8f3a", "#e0a526", "#d9812e", "#c2491d", "#93271f" },
            "winter" or "christmas" => new[] { "#7fd6a4", "#ffe08a", "#ffbd7a", "#ff9b7d", "#ff7f8c" },
            _ => new[] { "#2e7d32", "#f9a825", "#ef6c00", "#d84315", "#b71c1c" },
        };
        // The list order is the column order on the x-axis. Only the not-due label is localized;
        // the day-range labels are fixed text.
        _points =
        [
            new(L["Finance.Aging.NotDue"], _aging.NotDue, themePalette[0]),
            new("1–30", _aging.Days1To30, themePalette[1]),
            new("31–60", _aging.Days31To60, themePalette[2]),
            new("61–90", _aging.Days61To90, themePalette[3]),
            new("> 90", _aging.Over90, themePalette[4]),
        ];
    }

    /// <summary>
    /// Sequence numbers are fixed per source position because Blazor's diff matches frames by them,
    /// so keep them unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Error is checked first, so a failed load shows its message even while the loading flag
        // or a null DTO would also apply.
        if (Error is not null)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "app-error");
            __builder.AddContent(2, Error);
            __builder.CloseElement();
            return;
        }

        if (Loading || _aging is null)
        {
            __builder.OpenElement(3, "p");
            __builder.AddAttribute(4, "class", "app-message");
            __builder.AddContent(5, L["Common.Loading"]);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "app-kpi");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "app-kpi-value");
        // The headline figure is the DTO's own Total, not a sum of the five points, shown with two
        // decimals and the localized currency text.
        __builder.AddContent(10, _aging.Total.ToString("N2"));
        __builder.AddContent(11, " ");
        __builder.AddContent(12, L["Print.Currency"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n        ");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "app-message");
        __builder.AddContent(16, L.Enum(_kind));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "app-widget-chart");
        __builder.OpenComponent<SfChart>(20);
        __builder.AddComponentParameter(21, "Theme", ChartTheme);
        __builder.AddComponentParameter(22, "Background", "transparent");
        __builder.AddComponentParameter(23, "Palettes", ChartPalette);
        __builder.AddComponentParameter(24, "Height", "100%");
        __builder.AddComponentParameter(25, "Width", "100%");
        __builder.AddComponentParameter(26, "EnableAnimation", false);
        __builder.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<ChartPrimaryXAxis>(28);
            __builder2.AddComponentParameter(29, "ValueType", Syncfusion.Blazor.Charts.ValueType.Category);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\n            ");
            __builder2.OpenComponent<ChartTooltipSettings>(31);
            __builder2.AddComponentParameter(32, "Enable", true);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(33, "\n            ");
            __builder2.OpenComponent<ChartSeriesCollection>(34);
            __builder2.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<ChartSeries>(36);
                // The series binds to properties by name. XName, YName and PointColorMapping must
                // match Label, Value and Color of Point, so renaming a record property breaks the
                // chart without a compile error.
                __builder3.AddComponentParameter(37, "DataSource", _points);
                __builder3.AddComponentParameter(38, "XName", "Label");
                __builder3.AddComponentParameter(39, "YName", "Value");
                __builder3.AddComponentParameter(40, "PointColorMapping", "Color");
                __builder3.AddComponentParameter(41, "Type", ChartSeriesType.Column);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    private sealed record Point(string Label, decimal Value, string Color);
}
