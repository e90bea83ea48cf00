using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// Writes a sheet through the shared <see cref="ITablePrintEngine"/> - the same path as the printed
/// grid - so "print to PDF" and "export to PDF" produce the same document. The rows are collected
/// into the engine's <see cref="PrintTable"/>, which is then rendered in one go.
/// </summary>
internal sealed class PdfExportWriter : IListExportWriter
{
    // total column width in pixels past which an automatically oriented sheet is turned to landscape
    private const int LandscapeFrom = 900;

    private readonly ITablePrintEngine _engine;
    private readonly PrintContext _context;
    private readonly ListExportOrientation _orientation;

    public PdfExportWriter(ITablePrintEngine engine, PrintContext context, ListExportOrientation orientation)
    {
        _engine = engine;
        _context = context;
        _orientation = orientation;
    }

    public async Task<long> WriteAsync(ListExportSheet sheet, IAsyncEnumerable<object[]> rows, Stream output,
        Action<long> written, CancellationToken cancellationToken)
    {
        var table = new PrintTable
        {
            Title = sheet.Title,
            // an explicit choice wins; otherwise a sheet past 900 px of width, or with more than
            // seven columns, is printed in landscape
            Landscape = _orientation switch
            {
                ListExportOrientation.Portrait => false,
                ListExportOrientation.Landscape => true,
                _ => sheet.Columns.Sum(c => c.Pixels) > LandscapeFrom || sheet.Columns.Count > 7
            }
        };
        // the title is already shown as the table's title, so a field repeating it is left out
        table.Fields.AddRange(sheet.Info.Where(f => f.Value != sheet.Title));
        table.Columns.AddRange(sheet.Columns.Select(c => new PrintColumn(c.Path, c.Header, c.Align, c.Pixels)));

        long count = 0;
        object[] previous = null;
        // One slot per group level holds the open heading's row index, the heading and the row
        // count when it opened.
        var open = new (int Row, ListExportHeading Heading, long Count)?[sheet.Groups.Count];

        // a heading row is written when its group opens and rewritten once the group closes,
        // so that it can carry the number of rows beneath it
        void CloseHeadingsFrom(int level)
        {
            // Closing a level also closes every deeper level, since a deeper group cannot outlast
            // its parent.
            for (var i = level; i < open.Length; i++)
                if (open[i] != null)
                {
                    var (row, heading, n) = open[i].Value;
                    // count - n is the number of data rows under the heading; one opened at count
                    // 10 and closed at 25 reads "(15)".
                    var text = sheet.CountInHeadings ? heading.Text + " (" + (count - n).ToString("N0", sheet.Culture) + ")" : heading.Text;
                    table.Rows[row] = new PrintTableRow((PrintTableCell[])[], text, heading.Level);
                    open[i] = null;
                }
        }

        void CloseFooters(object[] next)
        {
            foreach (var total in sheet.Closing(previous, next))
                table.Rows.Add(new PrintTableRow(Total(sheet, total), Level: Math.Max(0, total.Level), Total: true));
        }

        await foreach (var values in rows.WithCancellation(cancellationToken))
        {
            // Totals for the previous row's groups are added before the new headings, so footers
            // sit above the next group; the first row has nothing to close.
            if (previous != null)
                CloseFooters(values);

            foreach (var heading in sheet.Headings(previous, values))
            {
                CloseHeadingsFrom(heading.Level);
                // The index is taken before the add, so it points at the placeholder row rewritten
                // on close.
                open[heading.Level] = (table.Rows.Count, heading, count);
                table.Rows.Add(new PrintTableRow((PrintTableCell[])[], heading.Text, heading.Level));
            }
            previous = values;

            var (styles, rule) = sheet.Style(values);
            var cells = new PrintTableCell[sheet.Columns.Count];
            for (var i = 0; i < cells.Length; i++)
            {
                var column = sheet.Columns[i];
                var style = styles[i];
                cells[i] = new PrintTableCell(
                    sheet.Text(column, ListExportSheet.Value(values, column), rule[i], shorten: true),
                    Html(style.TextColor), Html(style.BackgroundColor), style.Bold, style.Italic);
            }
            table.Rows.Add(new PrintTableRow(cells));
            // Incremented first, so the callback gets the running 1-based total.
            written(++count);
        }

        // A null next row closes every group; footers go before headings are rewritten so counts
        // include all rows.
        CloseFooters(null);
        CloseHeadingsFrom(0);
        // Nothing reaches the output until every row has been collected.
        var bytes = await _engine.RenderAsync(table, _context, cancellationToken);
        await output.WriteAsync(bytes, cancellationToken);
        return count;
    }

    private static PrintTableCell[] Total(ListExportSheet sheet, ListExportTotal total)
    {
        var cells = new PrintTableCell[sheet.Columns.Count];
        for (var i = 0; i < cells.Length; i++)
            cells[i] = new PrintTableCell(i == 0 ? total.Label : total.Cells[i] is { } cell ? sheet.Text(sheet.Columns[i], cell) : "", Bold: true);
        return cells;
    }

    /// <summary>
    /// Example: "FF0000" becomes "#FF0000"; null stays null.
    /// </summary>
    private static string Html(string color) => color == null ? null : "#" + color;
}
