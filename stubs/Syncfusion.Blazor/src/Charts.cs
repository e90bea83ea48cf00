// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Charts): category charts (columns, stacked columns,
// lines) and pie/doughnut charts drawn as a plain SVG, with axis labels, legend and hover titles.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Charts;

/// <summary>
/// Only three series types exist in this stub; Syncfusion's ChartSeriesType offers many more, such
/// as Area, Bar and Spline.
/// </summary>
public enum ChartSeriesType { Line, Column, StackingColumn }
public enum LabelIntersectAction { Hide, Trim }
/// <summary>
/// ValueType has only Category here, and SfChart.Draw always treats x values as category text;
/// Syncfusion also offers Double, DateTime and Logarithmic axes.
/// </summary>
public enum ValueType { Category }

internal interface IChartOwner
{
    void Add(object part);
    void Remove(object part);
    void Refresh();
}

/// <summary>Stand-in base of the chart's settings and series: they register with the chart.</summary>
public abstract class StandInChartPart : SfBase, IDisposable
{
    [CascadingParameter] internal IChartOwner? Chart { get; set; }
    protected override void OnInitialized() => Chart?.Add(this);
    protected override void OnParametersSet() => Chart?.Refresh();
    public void Dispose() => Chart?.Remove(this);
}

public class ChartSeriesCollection : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

public class AccumulationChartSeriesCollection : ChartSeriesCollection;

public class ChartPrimaryXAxis : StandInChartPart
{
    [Parameter] public ValueType ValueType { get; set; }
    [Parameter] public LabelIntersectAction LabelIntersectAction { get; set; }
}

/// <summary>
/// Enable and Shared are never read: every column, line point and pie slice always gets an SVG
/// title for hovering, whereas Syncfusion shows a tooltip only when Enable is true.
/// </summary>
public class ChartTooltipSettings : StandInChartPart
{
    [Parameter] public bool Enable { get; set; }
    [Parameter] public bool Shared { get; set; }
}

public class ChartLegendSettings : StandInChartPart
{
    [Parameter] public bool Visible { get; set; } = true;
}

public class AccumulationChartTooltipSettings : StandInChartPart
{
    [Parameter] public bool Enable { get; set; }
}

public class AccumulationChartLegendSettings : StandInChartPart
{
    [Parameter] public bool Visible { get; set; } = true;
}

/// <summary>A series: points read from DataSource through XName/YName (and PointColorMapping).</summary>
public class ChartSeries : StandInChartPart
{
    [Parameter] public IEnumerable<object>? DataSource { get; set; }
    [Parameter] public string? XName { get; set; }
    [Parameter] public string? YName { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public ChartSeriesType Type { get; set; }
    [Parameter] public double Width { get; set; } = 1;
    [Parameter] public string? DashArray { get; set; }
    [Parameter] public string? PointColorMapping { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal ChartMarker? Marker { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<ChartSeries>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
    }
}

public class ChartMarker : SfBase
{
    [CascadingParameter] private ChartSeries? Series { get; set; }
    [Parameter] public bool Visible { get; set; }
    [Parameter] public double Width { get; set; } = 5;
    [Parameter] public double Height { get; set; } = 5;

    protected override void OnParametersSet()
    {
        if (Series is null) return;
        Series.Marker = this;
        Series.Chart?.Refresh();
    }
}

public class AccumulationChartSeries : StandInChartPart
{
    [Parameter] public IEnumerable<object>? DataSource { get; set; }
    [Parameter] public string? XName { get; set; }
    [Parameter] public string? YName { get; set; }
    /// <summary>"45%" of the radius left empty makes a doughnut.</summary>
    [Parameter] public string? InnerRadius { get; set; }
    [Parameter] public string[]? Palettes { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal AccumulationDataLabelSettings? DataLabel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<AccumulationChartSeries>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
    }
}

public class AccumulationDataLabelSettings : SfBase
{
    [CascadingParameter] private AccumulationChartSeries? Series { get; set; }
    [Parameter] public bool Visible { get; set; }
    /// <summary>The point field the label shows.</summary>
    [Parameter] public string? Name { get; set; }

    protected override void OnParametersSet()
    {
        if (Series is null) return;
        Series.DataLabel = this;
        Series.Chart?.Refresh();
    }
}

/// <summary>Stand-in base of the two charts: registration, size, theme colours and the SVG frame.</summary>
public abstract class StandInChartBase : SfBase, IChartOwner
{
    [Parameter] public Theme Theme { get; set; }
    [Parameter] public string? Background { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Width { get; set; }
    /// <summary>
    /// EnableAnimation is accepted but ignored, and the SVG is always drawn in its final state;
    /// Syncfusion animates the series when it is true.
    /// </summary>
    [Parameter] public bool EnableAnimation { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected const double W = 480, H = 260;
    private static readonly string[] DefaultPalette = ["#0f6cbd", "#e3008c", "#2aa0a4", "#f7630c", "#8764b8", "#13a10e", "#c50f1f", "#986f0b"];
    private readonly List<object> _parts = [];
    private StandInPart? _part;

    protected IEnumerable<T> Parts<T>() => _parts.OfType<T>();
    protected string Ink => Theme == Theme.Fluent2 ? "#424242" : "#e0e0e0";
    protected string Grid => Theme == Theme.Fluent2 ? "#e0e0e0" : "#555555";
    protected static string Color(string[]? palette, int index) => palette is { Length: > 0 } ? palette[index % palette.Length] : DefaultPalette[index % DefaultPalette.Length];
    protected static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    protected static string Esc(string? text) => System.Security.SecurityElement.Escape(text ?? "");

    protected static double? Number(object? value) => value is null ? null : Reflect.IsNumber(value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : null;

    protected static string Short(double v) => Math.Abs(v) switch
    {
        >= 1_000_000 => (v / 1_000_000).ToString("0.#", CultureInfo.CurrentCulture) + "M",
        >= 10_000 => (v / 1_000).ToString("0.#", CultureInfo.CurrentCulture) + "k",
        _ => v.ToString("#,0.##", CultureInfo.CurrentCulture),
    };

    void IChartOwner.Add(object part) => _parts.Add(part);
    void IChartOwner.Remove(object part) { _parts.Remove(part); _part?.Refresh(); }
    void IChartOwner.Refresh() => _part?.Refresh();

    /// <summary>The SVG's inner markup.</summary>
    protected abstract void Draw(StringBuilder svg);

    protected void Legend(StringBuilder svg, IReadOnlyList<(string Name, string Color)> items)
    {
        var x = 8.0;
        foreach (var (name, color) in items)
        {
            svg.Append($"<g class=\"e-legend-item\"><rect x=\"{N(x)}\" y=\"{N(H - 14)}\" width=\"10\" height=\"10\" fill=\"{color}\"/>")
               .Append($"<text x=\"{N(x + 14)}\" y=\"{N(H - 5)}\" font-size=\"11\" fill=\"{Ink}\">{Esc(name)}</text></g>");
            x += 24 + name.Length * 6.2;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<IChartOwner>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
        b.OpenComponent<StandInPart>(4);
        b.AddComponentParameter(5, "Content", (RenderFragment)(svg =>
        {
            var markup = new StringBuilder();
            Draw(markup);
            svg.OpenElement(0, "svg");
            svg.AddAttribute(1, "class", Css("e-chart", CssClass));
            svg.AddAttribute(2, "xmlns", "http://www.w3.org/2000/svg");
            svg.AddAttribute(3, "viewBox", $"0 0 {N(W)} {N(H)}");
            svg.AddAttribute(4, "width", Width ?? "100%");
            svg.AddAttribute(5, "height", Height ?? "100%");
            svg.AddAttribute(6, "role", "img");
            svg.AddAttribute(7, "style", Background is null or "transparent" ? null : $"background:{Background}");
            Splat(svg, 8);
            svg.AddMarkupContent(9, markup.ToString());
            svg.CloseElement();
        }));
        b.AddComponentReferenceCapture(6, p => _part = (StandInPart)p);
        b.CloseComponent();
    }
}

/// <summary>A category chart: columns side by side, stacked columns, or lines with markers.</summary>
public class SfChart : StandInChartBase
{
    [Parameter] public string[]? Palettes { get; set; }

    protected override void Draw(StringBuilder svg)
    {
        var series = Parts<ChartSeries>().ToList();
        var axis = Parts<ChartPrimaryXAxis>().LastOrDefault();
        var legend = Parts<ChartLegendSettings>().LastOrDefault() is { Visible: true } && series.Count > 0;
        var categories = new List<string>();
        var points = series.Select(s => (s.DataSource ?? []).Select(p =>
        {
            var x = Reflect.Display(Reflect.Get(p, s.XName));
            if (!categories.Contains(x)) categories.Add(x);
            return (X: x, Y: Number(Reflect.Get(p, s.YName)), Color: s.PointColorMapping is null ? null : Reflect.Get(p, s.PointColorMapping) as string);
        }).ToList()).ToList();
        if (categories.Count == 0) return;

        // The value range: stacked columns add up per category.
        var values = new List<double> { 0 };
        for (var i = 0; i < series.Count; i++)
            if (series[i].Type != ChartSeriesType.StackingColumn) values.AddRange(points[i].Where(p => p.Y.HasValue).Select(p => p.Y!.Value));
        foreach (var category in categories)
        {
            var stack = series.Select((s, i) => s.Type == ChartSeriesType.StackingColumn ? points[i].Where(p => p.X == category).Sum(p => p.Y ?? 0) : 0).ToList();
            values.Add(stack.Where(v => v > 0).Sum());
            values.Add(stack.Where(v => v < 0).Sum());
        }
        var (low, high) = (values.Min(), values.Max());
        if (high <= low) high = low + 1;
        var step = Nice((high - low) / 4);
        low = Math.Floor(low / step) * step;
        high = Math.Ceiling(high / step) * step;

        const double left = 52, right = 10, top = 10;
        var bottom = legend ? 44.0 : 26.0;
        var (plotW, plotH) = (W - left - right, H - top - bottom);
        double Y(double v) => top + plotH - (v - low) / (high - low) * plotH;
        var band = plotW / categories.Count;
        double Center(string x) => left + band * (categories.IndexOf(x) + 0.5);

        for (var v = low; v <= high + step / 2; v += step)
            svg.Append($"<line x1=\"{N(left)}\" x2=\"{N(W - right)}\" y1=\"{N(Y(v))}\" y2=\"{N(Y(v))}\" stroke=\"{Grid}\" stroke-width=\"0.5\"/>")
               .Append($"<text x=\"{N(left - 4)}\" y=\"{N(Y(v) + 3)}\" font-size=\"10\" text-anchor=\"end\" fill=\"{Ink}\">{Esc(Short(v))}</text>");
        var every = axis?.LabelIntersectAction == LabelIntersectAction.Hide ? Math.Max(1, (int)Math.Ceiling(categories.Max(c => c.Length) * 6.0 / band)) : 1;
        var maxChars = Math.Max(3, (int)(band / 6));
        for (var i = 0; i < categories.Count; i += every)
        {
            var label = categories[i].Length > maxChars && axis?.LabelIntersectAction == LabelIntersectAction.Trim ? categories[i][..(maxChars - 1)] + "…" : categories[i];
            svg.Append($"<text x=\"{N(Center(categories[i]))}\" y=\"{N(top + plotH + 14)}\" font-size=\"10\" text-anchor=\"middle\" fill=\"{Ink}\">{Esc(label)}</text>");
        }

        var columns = series.Select((s, i) => (s, i)).Where(t => t.s.Type == ChartSeriesType.Column).ToList();
        var stacked = series.Any(s => s.Type == ChartSeriesType.StackingColumn);
        var slots = columns.Count + (stacked ? 1 : 0);
        var slot = band * 0.7 / Math.Max(1, slots);
        var baseY = new Dictionary<string, (double Up, double Down)>();
        for (var i = 0; i < series.Count; i++)
        {
            var s = series[i];
            var color = Color(Palettes, i);
            var name = s.Name ?? s.YName ?? "";
            if (s.Type == ChartSeriesType.Line)
            {
                var line = points[i].Where(p => p.Y.HasValue).Select(p => $"{N(Center(p.X))},{N(Y(p.Y!.Value))}");
                svg.Append($"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"{N(s.Width)}\"{(s.DashArray is null ? "" : $" stroke-dasharray=\"{Esc(s.DashArray)}\"")} points=\"{string.Join(' ', line)}\"/>");
                var radius = s.Marker is { Visible: true } m ? Math.Max(m.Width, m.Height) / 2 : 3;
                foreach (var p in points[i].Where(p => p.Y.HasValue))
                    svg.Append($"<circle cx=\"{N(Center(p.X))}\" cy=\"{N(Y(p.Y!.Value))}\" r=\"{N(radius)}\" fill=\"{color}\" fill-opacity=\"{(s.Marker is { Visible: true } ? 1 : 0)}\"><title>{Esc($"{name} · {p.X}: {p.Y:#,0.##}")}</title></circle>");
                continue;
            }
            var offset = s.Type == ChartSeriesType.StackingColumn ? columns.Count : columns.FindIndex(c => c.i == i);
            foreach (var p in points[i].Where(p => p.Y.HasValue))
            {
                var value = p.Y!.Value;
                double from = 0;
                if (s.Type == ChartSeriesType.StackingColumn)
                {
                    var (up, down) = baseY.GetValueOrDefault(p.X);
                    from = value >= 0 ? up : down;
                    baseY[p.X] = value >= 0 ? (up + value, down) : (up, down + value);
                }
                var x = left + band * categories.IndexOf(p.X) + band * 0.15 + slot * offset;
                var (y1, y2) = (Y(from + value), Y(from));
                svg.Append($"<rect x=\"{N(x)}\" y=\"{N(Math.Min(y1, y2))}\" width=\"{N(slot * 0.9)}\" height=\"{N(Math.Abs(y2 - y1))}\" fill=\"{p.Color ?? color}\"><title>{Esc($"{name} · {p.X}: {value:#,0.##}")}</title></rect>");
            }
        }
        if (legend) Legend(svg, series.Select((s, i) => (s.Name ?? s.YName ?? "", Color(Palettes, i))).ToList());
    }

    private static double Nice(double raw)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var fraction = raw / magnitude;
        return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;
    }
}

/// <summary>A pie, or a doughnut with InnerRadius; slice labels from the data-label field.</summary>
public class SfAccumulationChart : StandInChartBase
{
    protected override void Draw(StringBuilder svg)
    {
        if (Parts<AccumulationChartSeries>().LastOrDefault() is not { } series) return;
        var points = (series.DataSource ?? []).Select(p => (X: Reflect.Display(Reflect.Get(p, series.XName)), Y: Math.Max(0, Number(Reflect.Get(p, series.YName)) ?? 0), Point: p)).ToList();
        var total = points.Sum(p => p.Y);
        var legend = Parts<AccumulationChartLegendSettings>().LastOrDefault() is { Visible: true };
        var (cx, cy) = (W / 2, (H - (legend ? 20 : 0)) / 2);
        var r = cy - 10;
        var inner = double.TryParse(series.InnerRadius?.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ? r * percent / 100 : 0;
        var angle = -Math.PI / 2;
        for (var i = 0; i < points.Count && total > 0; i++)
        {
            var (x, y, point) = points[i];
            var sweep = y / total * 2 * Math.PI;
            var color = Color(series.Palettes, i);
            var title = $"<title>{Esc($"{x}: {y:#,0.##} ({y / total:P0})")}</title>";
            if (sweep >= 2 * Math.PI - 1e-9)
                svg.Append($"<circle cx=\"{N(cx)}\" cy=\"{N(cy)}\" r=\"{N((r + inner) / 2)}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"{N(r - inner)}\">{title}</circle>");
            else if (sweep > 0)
            {
                var end = angle + sweep;
                var large = sweep > Math.PI ? 1 : 0;
                (double, double) At(double radius, double a) => (cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
                var ((ax, ay), (bx, by), (ix, iy), (jx, jy)) = (At(r, angle), At(r, end), At(inner, end), At(inner, angle));
                svg.Append($"<path d=\"M{N(ax)},{N(ay)} A{N(r)},{N(r)} 0 {large} 1 {N(bx)},{N(by)} L{N(ix)},{N(iy)} A{N(inner)},{N(inner)} 0 {large} 0 {N(jx)},{N(jy)} Z\" fill=\"{color}\">{title}</path>");
            }
            if (series.DataLabel is { Visible: true } label && sweep > 0.2)
            {
                var (lx, ly) = (cx + (r + inner) / 2 * Math.Cos(angle + sweep / 2), cy + (r + inner) / 2 * Math.Sin(angle + sweep / 2));
                svg.Append($"<text x=\"{N(lx)}\" y=\"{N(ly + 4)}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#ffffff\">{Esc(Reflect.Display(Reflect.Get(point, label.Name ?? series.YName)))}</text>");
            }
            angle += sweep;
        }
        if (legend) Legend(svg, points.Select((p, i) => (p.X, Color(series.Palettes, i))).ToList());
    }
}
