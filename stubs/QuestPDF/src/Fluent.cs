// Stand-in for QuestPDF (not served): the fluent API PrileNix.Printing.QuestPdf calls, laid out by
// QuestPDF.Elements and drawn through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly Action<IDocumentContainer> build;
    private readonly List<PageDescriptor> pages = [];

    private Document(Action<IDocumentContainer> build) => this.build = build;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    /// <summary>Two passes: the first counts the pages (for "x of y"), the second draws them.</summary>
    public byte[] GeneratePdf()
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");
        Fonts.FontStore.Ensure();
        var total = Render(null, 0);
        using var pdf = new PdfDocument();
        Render(pdf, total);
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    private int Render(PdfDocument? pdf, int total)
    {
        // The handler runs once per pass, so each pass starts from fresh elements.
        pages.Clear();
        build(this);
        using var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var c = new Ctx { TotalPages = total };
        foreach (var p in pages)
            for (var wraps = 0;;)
            {
                c.Page++;
                var page = pdf?.AddPage();
                if (page is not null)
                    (page.Width, page.Height) = (XUnit.FromPoint(p.PageSize.Width), XUnit.FromPoint(p.PageSize.Height));
                using var g = page is null ? null : XGraphics.FromPdfPage(page);
                (c.G, c.Drawing, c.Style) = (g ?? measure, g is not null, p.Style);
                var (m, w, h) = (p.MarginSize, p.PageSize.Width - 2 * p.MarginSize, p.PageSize.Height - 2 * p.MarginSize);
                var header = p.HeaderSlot.Measure(c, w, h);
                var footer = p.FooterSlot.Measure(c, w, h - header.H);
                var space = h - header.H - footer.H;
                var content = p.ContentSlot.Measure(c, w, space);
                p.HeaderSlot.Draw(c, m, m, w, header.H);
                if (content.Fit != Fit.Wrap)
                    p.ContentSlot.Draw(c, m, m + header.H, w, space);
                p.FooterSlot.Draw(c, m, m + h - footer.H, w, footer.H);
                p.ForegroundSlot.Draw(c, m, m, w, h);
                if (content.Fit == Fit.Full)
                    break;
                wraps = content.Fit == Fit.Wrap ? wraps + 1 : 0;
                // QuestPDF reports content that cannot fit with its own DocumentLayoutException.
                // This stub throws InvalidOperationException instead, once the content has come
                // back as Wrap on two pages in a row without drawing anything.
                if (wraps > 1)
                    throw new InvalidOperationException("The page content does not fit on an empty page.");
            }

        return c.Page;
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginSize;
    internal TextStyle Style = Ctx.Base;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new(), ForegroundSlot = new();

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// This takes points only, while QuestPDF's Margin also accepts an optional Unit, which
    /// defaults to points.
    /// </summary>
    public void Margin(float value) => MarginSize = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default).Over(Ctx.Base);

    /// <summary>Drawn at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    /// <summary>Drawn at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
    /// <summary>Drawn over the page area after everything else, on every page.</summary>
    public IContainer Foreground() => ForegroundSlot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    public IContainer ConstantItem(float size) => Add(size, 0);
    public IContainer RelativeItem(float size = 1) => Add(null, size);

    private Container Add(float? constant, float relative)
    {
        var item = new Container();
        Row.Items.Add((constant, relative, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Table));
    /// <summary>Header cells repeat at the top of every page the table spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Table.Header));
    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;
    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;
    public void RelativeColumn(float size = 1) => table.Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> cells;
    internal TableCellDescriptor(List<Container> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var cell = new Container();
        cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text ?? "", 0));
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.Default = handler(TextStyle.Default);
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor("", 1));
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor("", 2));

    private TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        Block.Spans.Add(span);
        return span;
    }
}

/// <summary>Style calls change the span in place (PrileNix.Printing.QuestPdf discards the result, e.g. <c>text.SemiBold();</c>).</summary>
public sealed class TextSpanDescriptor
{
    internal TextSpanDescriptor(string text, int kind) => (Text, Kind) = (text, kind);
    internal string Text { get; }
    /// <summary>0 = text, 1 = current page number, 2 = total pages.</summary>
    internal int Kind { get; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;

    public TextSpanDescriptor FontSize(float value) => Set(Style with { Size = value });
    public TextSpanDescriptor FontColor(Color color) => Set(Style with { Color = color });
    public TextSpanDescriptor SemiBold() => Set(Style with { Weight = 600 });
    public TextSpanDescriptor Bold() => Set(Style with { Weight = 700 });
    public TextSpanDescriptor Italic() => Set(Style with { Italic = true });

    private TextSpanDescriptor Set(TextStyle style)
    {
        Style = style;
        return this;
    }
}

/// <summary>
/// FitArea has an empty body, and the descriptor is not tied to the Picture element, so no scaling
/// choice reaches the image. In QuestPDF, ImageDescriptor calls switch the scaling mode, which
/// defaults to FitWidth there.
/// </summary>
public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }
    /// <summary>Scales the image to fit the box, keeping its proportions (the only mode the stand-in has).</summary>
    public void FitArea() { }
}

public sealed class LineDescriptor
{
    private readonly Line line;
    internal LineDescriptor(Line line) => this.line = line;
    public void LineColor(Color color) => line.Color = color;
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string value) => style with { Family = value };
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    public static TextStyle FontColor(this TextStyle style, Color value) => style with { Color = value };
}

public static class ContainerExtensions
{
    /// <summary>
    /// Setting Child replaces whatever the container held, so putting a second element into one
    /// slot silently drops the first. QuestPDF throws when a single-child container is given a
    /// second child.
    /// </summary>
    private static T Add<T>(this IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    public static IContainer Padding(this IContainer c, float value) => c.Add(new Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => c.Add(new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => c.Add(new Padding(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer c, float value) => c.Add(new Padding(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer c, float value) => c.Add(new Padding(0, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => c.Add(new Padding(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => c.Add(new Padding(value, 0, value, 0));

    public static IContainer Width(this IContainer c, float value) => c.Add(new Constrained(value, null));
    public static IContainer Height(this IContainer c, float value) => c.Add(new Constrained(null, value));

    public static IContainer AlignLeft(this IContainer c) => c.Add(new Align(0, null));
    public static IContainer AlignCenter(this IContainer c) => c.Add(new Align(1, null));
    public static IContainer AlignRight(this IContainer c) => c.Add(new Align(2, null));
    public static IContainer AlignMiddle(this IContainer c) => c.Add(new Align(null, 1));

    public static IContainer Background(this IContainer c, Color color) => c.Add(new Background(color));

    /// <summary>Border calls on a border that has no content yet change it in place.</summary>
    private static Border Border(IContainer c) => c is Border { Child: null } border ? border : c.Add(new Border());
    public static IContainer BorderTop(this IContainer c, float value)
    {
        var border = Border(c);
        border.Top = value;
        return border;
    }

    public static IContainer BorderBottom(this IContainer c, float value)
    {
        var border = Border(c);
        border.Bottom = value;
        return border;
    }

    public static IContainer BorderColor(this IContainer c, Color color)
    {
        var border = Border(c);
        border.Color = color;
        return border;
    }

    public static IContainer Rotate(this IContainer c, float angle) => c.Add(new Rotate(angle));
    public static IContainer ShowOnce(this IContainer c) => c.Add(new ShowOnce());
    public static IContainer EnsureSpace(this IContainer c, float minHeight) => c.Add(new Keep(minHeight));
    public static IContainer PreventPageBreak(this IContainer c) => c.Add(new Keep(null));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        c.Add(descriptor.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        c.Add(descriptor.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        c.Add(descriptor.Table);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var descriptor = new TextDescriptor();
        c.Add(descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        c.Add(descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        c.Add(new Picture(data));
        return new ImageDescriptor();
    }

    /// <summary>SVG is accepted but not drawn by the stand-in.</summary>
    public static ImageDescriptor Svg(this IContainer c, SvgImage svg)
    {
        // QuestPDF renders the SVG as vector content. Here the slot gets an empty element instead,
        // and the SvgImage text is never read.
        c.Add(new Nothing());
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(c.Add(new Line(thickness)));
}
