/*
 * Turns a PrintTable into PDF bytes with QuestPDF. RenderAsync checks the license through
 * QuestPdfEngine, looks up the localized page labels, and runs the synchronous Render on the
 * thread pool. Render registers the fonts, picks a font size from the column count, and builds one
 * page definition. That page has a header with the title and fields, then a shaded column row, a
 * body of heading and cell lines, and a footer with the company name and a page counter. Width,
 * Has and Align serve both the header and the body, so the columns line up.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PrileNix.Contracts.Server;

namespace PrileNix.Printing.QuestPdf;

/// <summary>
/// Renders a tabular report with QuestPDF — a visual, column-based report: titled
/// page, header fields, a repeating table header on every page, grouped sections
/// and totals.
/// </summary>
internal sealed class QuestPdfTableEngine : ITablePrintEngine
{
    private readonly IStringLocalizer localizer;
    private readonly IConfiguration configuration;

    /// <summary>
    /// Cell text longer than this is cut. For example, a 450-character value shows its first 400
    /// characters followed by "…".
    /// </summary>
    private const int MaxText = 400;

    public QuestPdfTableEngine(IStringLocalizer localizer, IConfiguration configuration)
    {
        this.localizer = localizer;
        this.configuration = configuration;
    }

    public Task<byte[]> RenderAsync(
        PrintTable table,
        PrintContext context,
        CancellationToken cancellationToken)
    {
        QuestPdfEngine.EnsureLicense(this.configuration);

        // Render reads only Page and Of from these texts.
        var texts = new QuestPdfEngine.Texts(this.localizer["Print.Page"], this.localizer["Print.Of"], "");

        // The token only stops the task if it is cancelled before it starts. Once Render runs, it
        // does not check the token.
        return Task.Run(() => Render(table, context, texts), cancellationToken);
    }

    internal static byte[] Render(PrintTable table, PrintContext context, QuestPdfEngine.Texts texts)
    {
        // Registration must happen before the document is generated so the Lato family named in
        // the default style can be resolved.
        PrintFonts.EnsureRegistered();

        // More columns give smaller text: 8 columns give 8pt, 10 give 7pt, 20 give 6pt, and 30
        // give 5pt.
        var size = table.Columns.Count switch
        {
            <= 8 => 8f,
            <= 14 => 7f,
            <= 22 => 6f,
            _ => 5f,
        };

        var company = context.Company;

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(table.Landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(style => style.FontFamily(PrintFonts.Family).FontSize(size).FontColor(Colors.Grey.Darken4));

                // The watermark is placed in the foreground, so it is drawn diagonally over the
                // table, not behind it.
                if (Has(context.Options.Watermark))
                {
                    page.Foreground()
                        .AlignCenter()
                        .AlignMiddle()
                        .Rotate(-45)
                        .Text(context.Options.Watermark)
                        .FontSize(140)
                        .Bold()
                        .FontColor(Colors.Red.Lighten3);
                }

                page.Header().Column(header =>
                {
                    // ShowOnce limits the title and fields to the first page. The column header
                    // row below repeats on every page because it sits in the page header.
                    header.Item().ShowOnce().PaddingBottom(8).Column(first =>
                    {
                        first.Item().Text(table.Title).FontSize(14).SemiBold().FontColor(Colors.Blue.Darken3);

                        foreach (var field in table.Fields.Where(f => Has(f.Value)))
                        {
                            first.Item().Text(text =>
                            {
                                text.DefaultTextStyle(style => style.FontSize(8));
                                text.Span(field.Label + ": ").FontColor(Colors.Grey.Darken1);
                                text.Span(field.Value);
                            });
                        }
                    });

                    header.Item().Background(Colors.Grey.Lighten3).Row(row =>
                    {
                        foreach (var column in table.Columns)
                        {
                            // Header cells use the same Width and Align as body cells, so each
                            // label sits over its column. A blank label still creates its cell to
                            // keep that spacing.
                            var cell = Align(row.RelativeItem(Width(column)).Padding(3), column.Align);

                            if (Has(column.Label))
                            {
                                cell.Text(column.Label).SemiBold();
                            }
                        }
                    });
                });

                page.Content().Column(content =>
                {
                    foreach (var row in table.Rows)
                    {
                        if (row.Heading != null)
                        {
                            // EnsureSpace moves the heading to the next page when less than about
                            // five text lines of room remain, so it is not left alone at the
                            // bottom. Each level indents it by 10 more points, and level 0 gets a
                            // blue band and extra top padding.
                            content.Item()
                                .EnsureSpace(size * 5)
                                .PaddingLeft(row.Level * 10)
                                .PaddingTop(row.Level == 0 ? 5 : 2)
                                .Background(row.Level == 0 ? Colors.Blue.Lighten5 : Colors.Grey.Lighten4)
                                .Padding(3)
                                .Text(row.Heading)
                                .SemiBold();

                            continue;
                        }

                        // PreventPageBreak keeps each data line whole on one page.
                        IContainer line = content.Item().PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);

                        if (row.Total)
                        {
                            line = line.BorderTop(0.7f).BorderColor(Colors.Grey.Medium).Background(Colors.Grey.Lighten4);
                        }

                        line.Row(lineRow =>
                        {
                            for (var i = 0; i < table.Columns.Count; i++)
                            {
                                // Cells are matched to columns by position, so a row needs at
                                // least as many cells as there are columns.
                                var cell = row.Cells[i];

                                var item = lineRow.RelativeItem(Width(table.Columns[i]));

                                if (cell.Background != null)
                                {
                                    // The background is applied before the padding, so the colour
                                    // fills the whole cell, padding included.
                                    item = item.Background(Color.FromHex(cell.Background));
                                }

                                item = Align(item.PaddingVertical(2).PaddingHorizontal(3), table.Columns[i].Align);

                                if (Has(cell.Text))
                                {
                                    var text = item.Text(cell.Text.Length > MaxText ? cell.Text[..MaxText] + "…" : cell.Text);

                                    if (cell.Color != null)
                                    {
                                        text.FontColor(Color.FromHex(cell.Color));
                                    }

                                    if (cell.Bold)
                                    {
                                        text.SemiBold();
                                    }

                                    if (cell.Italic)
                                    {
                                        text.Italic();
                                    }
                                }
                            }
                        });
                    }
                });

                page.Footer().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingTop(4).Row(row =>
                {
                    var left = row.RelativeItem();

                    if (Has(company.Name))
                    {
                        left.Text(company.Name).FontSize(7).FontColor(Colors.Grey.Darken1);
                    }

                    // The page counter sits in a fixed 90-point slot at the right, and the company
                    // name takes the remaining width.
                    row.ConstantItem(90).AlignRight().Text(text =>
                    {
                        text.DefaultTextStyle(style => style.FontSize(7).FontColor(Colors.Grey.Darken1));

                        text.Span(texts.Page + " ");
                        text.CurrentPageNumber();
                        text.Span(" " + texts.Of + " ");
                        text.TotalPages();
                    });
                });
            });
        });

        return document.GeneratePdf();
    }

    /// <summary>
    /// Widths are relative weights clamped to 60–320. A width of 20 counts as 60 and 1000 counts as
    /// 320, so no column is more than about 5.3 times another.
    /// </summary>
    private static float Width(PrintColumn column) => Math.Clamp(column.Width, 60, 320);

    /// <summary>
    /// Null, empty and whitespace-only text all count as absent. NotNullWhen tells the compiler the
    /// value is non-null when this returns true.
    /// </summary>
    private static bool Has([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? text) =>
        !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Any value other than Center or Right falls back to left alignment.
    /// </summary>
    private static IContainer Align(IContainer container, PrintAlign align) => align switch
    {
        PrintAlign.Center => container.AlignCenter(),
        PrintAlign.Right => container.AlignRight(),
        _ => container.AlignLeft(),
    };
}
