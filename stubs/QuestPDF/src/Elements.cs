// Stand-in for QuestPDF (not served): the layout elements behind the fluent API. On every page an element is
// measured against the space left, then drawn into the box its parent gives it; what does not fit continues on
// the next page. Elements keep their progress between pages and reset once fully drawn, so repeating parts
// (header, footer, table header) draw again on each page.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal enum Fit { Wrap, Partial, Full }

internal readonly record struct Space(float W, float H, Fit Fit)
{
    public const float Eps = 0.01f;
    public static readonly Space Wrap = new(0, 0, Fit.Wrap);
    public static readonly Space Empty = new(0, 0, Fit.Full);
}

/// <summary>Per-pass state: graphics (a measure context in the counting pass), page numbers, page text style.</summary>
internal sealed class Ctx
{
    public static readonly TextStyle Base = new()
    {
        Family = "Lato", Size = 12, Color = new Color(0xFF000000), Weight = 400, Italic = false
    };

    private readonly Dictionary<(string, float, int, bool), XFont> fonts = [];
    public XGraphics G = null!;
    public bool Drawing;
    public int Page, TotalPages;
    public TextStyle Style = Base;

    /// <summary>The family goes to the font resolver as "Family:Weight".</summary>
    public XFont Font(TextStyle s)
    {
        var key = (s.Family!, s.Size!.Value, s.Weight!.Value, s.Italic!.Value);
        if (!fonts.TryGetValue(key, out var font))
            fonts[key] = font = new XFont($"{key.Item1}:{key.Item3}", key.Item2,
                key.Item4 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
        return font;
    }

    public static XColor X(Color color) => XColor.FromArgb((int)color.Argb);
}

internal abstract class Element
{
    public abstract Space Measure(Ctx c, float w, float h);
    public abstract void Draw(Ctx c, float x, float y, float w, float h);
}

/// <summary>A slot with one child; every fluent decoration is a container that holds the next one.</summary>
internal class Container : Element, IContainer
{
    public Element? Child;
    public override Space Measure(Ctx c, float w, float h) => Child?.Measure(c, w, h) ?? Space.Empty;
    public override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
}

internal sealed class Padding(float l, float t, float r, float b) : Container
{
    public override Space Measure(Ctx c, float w, float h)
    {
        if (h + Space.Eps < t + b)
            return Space.Wrap;
        var m = base.Measure(c, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
        return m.Fit == Fit.Wrap ? m : m with { W = m.W + l + r, H = m.H + t + b };
    }

    public override void Draw(Ctx c, float x, float y, float w, float h) =>
        base.Draw(c, x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
}

/// <summary>Fixed width and/or height.</summary>
internal sealed class Constrained(float? width, float? height) : Container
{
    public override Space Measure(Ctx c, float w, float h)
    {
        if (height > h + Space.Eps)
            return Space.Wrap;
        var cw = Math.Min(width ?? w, w);
        var m = base.Measure(c, cw, height ?? h);
        if (height is null && m.Fit == Fit.Wrap)
            return m;
        return new Space(width is null ? m.W : cw, height ?? m.H, height is null ? m.Fit : Fit.Full);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h) =>
        base.Draw(c, x, y, Math.Min(width ?? w, w), height ?? h);
}

/// <summary>Places the child at its own size: 0 = start, 1 = centre, 2 = end; null leaves that axis stretched.</summary>
internal sealed class Align(int? horizontal, int? vertical) : Container
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var m = base.Measure(c, w, h);
        if (m.Fit == Fit.Wrap)
            return;
        var cw = horizontal is null ? w : m.W;
        var ch = vertical is null ? h : Math.Min(m.H, h);
        base.Draw(c, x + (w - cw) * (horizontal ?? 0) / 2f, y + (h - ch) * (vertical ?? 0) / 2f, cw, ch);
    }
}

internal sealed class Background(Color color) : Container
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (c.Drawing)
            c.G.DrawRectangle(new XSolidBrush(Ctx.X(color)), x, y, w, h);
        base.Draw(c, x, y, w, h);
    }
}

/// <summary>Border lines on the box edges; they take no layout space.</summary>
internal sealed class Border : Container
{
    /// <summary>
    /// The stub has only top and bottom lines, while QuestPDF also offers left and right borders.
    /// </summary>
    public float Top, Bottom;
    public Color Color = new(0xFF000000);

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        if (!c.Drawing)
            return;
        if (Top > 0)
            c.G.DrawLine(new XPen(Ctx.X(Color), Top), x, y, x + w, y);
        if (Bottom > 0)
            c.G.DrawLine(new XPen(Ctx.X(Color), Bottom), x, y + h, x + w, y + h);
    }
}

/// <summary>Rotates the drawing (degrees, clockwise) around the box centre; layout is unchanged.</summary>
internal sealed class Rotate(float angle) : Container
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var state = c.Drawing ? c.G.Save() : null;
        if (state is not null)
            c.G.RotateAtTransform(angle, new XPoint(x + w / 2, y + h / 2));
        base.Draw(c, x, y, w, h);
        if (state is not null)
            c.G.Restore(state);
    }
}

/// <summary>Draws its child on the first page only.</summary>
internal sealed class ShowOnce : Container
{
    private bool done;
    public override Space Measure(Ctx c, float w, float h) => done ? Space.Empty : base.Measure(c, w, h);

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (done)
            return;
        var m = base.Measure(c, w, h);
        base.Draw(c, x, y, w, h);
        done = m.Fit == Fit.Full;
    }
}

/// <summary>
/// EnsureSpace (minSpace set): moves to the next page when less than minSpace is left. PreventPageBreak
/// (minSpace null): moves to the next page rather than split. Either gives way on the page after it moved.
/// </summary>
internal sealed class Keep(float? minSpace) : Container
{
    private int wrappedAt = -1;

    public override Space Measure(Ctx c, float w, float h)
    {
        var m = base.Measure(c, w, h);
        var refuse = minSpace is { } min ? h + Space.Eps < min : m.Fit == Fit.Partial;
        if (m.Fit == Fit.Wrap || !refuse || (wrappedAt >= 0 && wrappedAt < c.Page))
            return m;
        wrappedAt = c.Page;
        return Space.Wrap;
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var m = base.Measure(c, w, h);
        base.Draw(c, x, y, w, h);
        if (m.Fit == Fit.Full)
            wrappedAt = -1;
    }
}

/// <summary>Draws the image scaled to fit the box, keeping its aspect ratio (PNG/JPEG/BMP).</summary>
internal sealed class Picture(byte[] data) : Element
{
    private XImage? image;
    private XImage Image => image ??= XImage.FromStream(new MemoryStream(data));

    public override Space Measure(Ctx c, float w, float h)
    {
        var ratio = (float)Image.PixelWidth / Image.PixelHeight;
        // The image is always scaled to fit inside both the width and the height of the box,
        // whereas QuestPDF's image by default fits the available width.
        return w / ratio <= h ? new Space(w, w / ratio, Fit.Full) : new Space(h * ratio, h, Fit.Full);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var m = Measure(c, w, h);
        if (c.Drawing)
            c.G.DrawImage(Image, x, y, m.W, m.H);
    }
}

/// <summary>SVG is not drawn by the stand-in; it takes no space.</summary>
internal sealed class Nothing : Element
{
    public override Space Measure(Ctx c, float w, float h) => Space.Empty;
    public override void Draw(Ctx c, float x, float y, float w, float h) { }
}

internal sealed class Line(float thickness) : Element
{
    public Color Color = new(0xFF000000);

    public override Space Measure(Ctx c, float w, float h) =>
        h + Space.Eps < thickness ? Space.Wrap : new Space(w, thickness, Fit.Full);

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (c.Drawing)
            c.G.DrawLine(new XPen(Ctx.X(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
    }
}

/// <summary>Rich text: spans wrap word by word; lines that do not fit continue on the next page.</summary>
internal sealed partial class TextBlock : Element
{
    private sealed record Run(string Text, XFont Font, Color Color, float X);
    private sealed record TextLine(List<Run> Runs, float Width, float Height, float Ascent);

    public readonly List<TextSpanDescriptor> Spans = [];
    public TextStyle Default = TextStyle.Default;
    private int first;
    private (float W, int Page, List<TextLine> Lines)? cache;

    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Pieces();

    private static (float Height, float Ascent) Metrics(XFont font) =>
        ((float)font.GetHeight(), (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm));

    private List<TextLine> Layout(Ctx c, float w)
    {
        if (cache is { } k && Math.Abs(k.W - w) < Space.Eps / 10 && k.Page == c.Page)
            return k.Lines;
        var lines = new List<TextLine>();
        var runs = new List<Run>();
        float x = 0, width = 0, height = 0, ascent = 0;

        void Break()
        {
            lines.Add(new TextLine(runs, width, height, ascent));
            (runs, x, width) = ([], 0, 0);
        }

        foreach (var span in Spans)
        {
            var style = span.Style.Over(Default.Over(c.Style));
            var font = c.Font(style);
            var text = span.Kind switch { 1 => c.Page.ToString(), 2 => c.TotalPages.ToString(), _ => span.Text };
            var parts = text.Replace("\r", "").Split('\n');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    Break();
                if (runs.Count == 0)
                    (height, ascent) = Metrics(font);
                foreach (Match piece in Pieces().Matches(parts[i]))
                {
                    var trimmed = (float)c.G.MeasureString(piece.Value.TrimEnd(), font).Width;
                    if (runs.Count > 0 && x + trimmed > w + Space.Eps)
                        Break();
                    if (runs.Count == 0 && string.IsNullOrWhiteSpace(piece.Value) && lines.Count > 0)
                        continue;
                    if (runs.Count == 0)
                        (height, ascent) = Metrics(font);
                    if (runs.Count > 0 && runs[^1] is var last && last.Font == font && last.Color == style.Color)
                        runs[^1] = last with { Text = last.Text + piece.Value };
                    else
                        runs.Add(new Run(piece.Value, font, style.Color!.Value, x));
                    width = x + trimmed;
                    x += (float)c.G.MeasureString(piece.Value, font).Width;
                    (height, ascent) = (Math.Max(height, Metrics(font).Height), Math.Max(ascent, Metrics(font).Ascent));
                }
            }
        }

        if (runs.Count > 0)
            Break();
        cache = (w, c.Page, lines);
        return lines;
    }

    public override Space Measure(Ctx c, float w, float h) => Walk(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Walk(c, x, y, w, h, true);

    private Space Walk(Ctx c, float x, float y, float w, float h, bool draw)
    {
        var lines = Layout(c, w);
        float dy = 0, mw = 0;
        var i = first;
        for (; i < lines.Count && dy + lines[i].Height <= h + Space.Eps; i++)
        {
            var line = lines[i];
            if (draw && c.Drawing)
                foreach (var run in line.Runs)
                    c.G.DrawString(run.Text, run.Font, new XSolidBrush(Ctx.X(run.Color)), x + run.X, y + dy + line.Ascent);
            dy += line.Height;
            mw = Math.Max(mw, line.Width);
        }

        if (i == first && i < lines.Count)
            return Space.Wrap;
        if (draw)
            first = i == lines.Count ? 0 : i;
        return new Space(mw, dy, i == lines.Count ? Fit.Full : Fit.Partial);
    }
}

/// <summary>Items stacked top to bottom.</summary>
internal sealed class Column : Element
{
    public readonly List<Container> Items = [];
    private int index;

    public override Space Measure(Ctx c, float w, float h) => Walk(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Walk(c, x, y, w, h, true);

    private Space Walk(Ctx c, float x, float y, float w, float h, bool draw)
    {
        float dy = 0, mw = 0;
        var fit = Fit.Full;
        var i = index;
        for (; i < Items.Count; i++)
        {
            var m = Items[i].Measure(c, w, Math.Max(0, h - dy));
            if (m.Fit == Fit.Wrap && i == index)
                return Space.Wrap;
            if (m.Fit == Fit.Wrap)
            {
                fit = Fit.Partial;
                break;
            }

            if (draw)
                Items[i].Draw(c, x, y + dy, w, m.H);
            dy += m.H;
            mw = Math.Max(mw, m.W);
            if (m.Fit == Fit.Partial)
            {
                fit = Fit.Partial;
                break;
            }
        }

        if (draw)
            index = fit == Fit.Full ? 0 : i;
        return new Space(mw, dy, fit);
    }
}

/// <summary>Items side by side: constant widths first, the rest shared by relative weights.</summary>
internal sealed class Row : Element
{
    public readonly List<(float? Constant, float Relative, Container Item)> Items = [];
    private bool[] done = [];

    public override Space Measure(Ctx c, float w, float h) => Walk(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Walk(c, x, y, w, h, true);

    private Space Walk(Ctx c, float x, float y, float w, float h, bool draw)
    {
        if (done.Length != Items.Count)
            done = new bool[Items.Count];
        var constant = Items.Sum(i => i.Constant ?? 0);
        var relative = Items.Sum(i => i.Constant is null ? i.Relative : 0);
        var widths = Items.Select(i => i.Constant ?? Math.Max(0, w - constant) * i.Relative / relative).ToArray();
        var fits = new Fit[Items.Count];
        float rh = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            if (done[i])
                continue;
            var m = Items[i].Item.Measure(c, widths[i], h);
            if (m.Fit == Fit.Wrap)
                return Space.Wrap;
            (fits[i], rh) = (m.Fit, Math.Max(rh, m.H));
        }

        var fit = fits.Where((_, i) => !done[i]).Contains(Fit.Partial) ? Fit.Partial : Fit.Full;
        if (draw)
        {
            var cx = x;
            for (var i = 0; i < Items.Count; cx += widths[i], i++)
                if (!done[i])
                {
                    Items[i].Item.Draw(c, cx, y, widths[i], rh);
                    done[i] = fits[i] == Fit.Full;
                }

            if (fit == Fit.Full)
                Array.Clear(done);
        }

        return new Space(relative > 0 ? w : constant, rh, fit);
    }
}

/// <summary>
/// Cells fill the relative columns row by row; the header rows repeat on every page; rows move whole to the
/// next page (a row that does not fit there either is split, each cell continuing where it stopped).
/// </summary>
internal sealed class Table : Element
{
    public readonly List<float> Columns = [];
    public readonly List<Container> Header = [], Cells = [];
    private List<Row>? header, body;
    private int row, wrappedAt = -1;

    public override Space Measure(Ctx c, float w, float h) => Walk(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Walk(c, x, y, w, h, true);

    private List<Row> Rows(List<Container> cells) => cells.Chunk(Columns.Count).Select(chunk =>
    {
        var line = new Row();
        for (var i = 0; i < chunk.Length; i++)
            line.Items.Add((null, Columns[i], chunk[i]));
        return line;
    }).ToList();

    private Space Walk(Ctx c, float x, float y, float w, float h, bool draw)
    {
        if (Columns.Count == 0)
            return Space.Empty;
        header ??= Rows(Header);
        body ??= Rows(Cells);
        float Width(Row line) => w * line.Items.Sum(i => i.Relative) / Columns.Sum();
        float dy = 0;
        foreach (var line in header)
        {
            var m = line.Measure(c, Width(line), Math.Max(0, h - dy));
            if (m.Fit != Fit.Full)
                return Space.Wrap;
            if (draw)
                line.Draw(c, x, y + dy, Width(line), m.H);
            dy += m.H;
        }

        var r = row;
        for (; r < body.Count; r++)
        {
            var m = body[r].Measure(c, Width(body[r]), Math.Max(0, h - dy));
            var split = r == row && m.Fit == Fit.Partial && wrappedAt >= 0 && wrappedAt < c.Page;
            if (m.Fit != Fit.Full && !split)
            {
                // The row moves to the next page; if it does not fit there either, it is split.
                wrappedAt = c.Page;
                if (r > row)
                    break;
                return Space.Wrap;
            }

            if (draw)
                body[r].Draw(c, x, y + dy, Width(body[r]), m.H);
            dy += m.H;
            if (split)
                break;
        }

        if (draw)
            (row, wrappedAt) = r == body.Count ? (0, -1) : (r, wrappedAt);
        return new Space(w, dy, r == body.Count ? Fit.Full : Fit.Partial);
    }
}
