/*
 * Streams a list export into an XLSX zip package written part by part: content types, package and
 * workbook relationships, the workbook, the data worksheet, the info worksheet and finally the
 * stylesheet. The stylesheet goes last because one shared Styles instance hands out cell style
 * indices while both sheets are written, so its tables are only complete afterwards. The data
 * sheet is built from an async row sequence, with heading and totals rows supplied by
 * ListExportSheet placed between data rows at outline levels. Cells are either inline strings or
 * numeric values, and helpers build cell references, clean text and pick number or date formats.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Xml;
using PrileNix.Contracts.Lists;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// Writes a list export as a minimal XLSX package: a data sheet with outline grouping
/// and totals rows, and an info sheet, without extra runtime packages.
/// </summary>
internal sealed class XlsxExportWriter : IListExportWriter
{
    /// <summary>
    /// Namespace URIs for the sheet markup, the r: relationship attributes, the .rels parts and
    /// [Content_Types].xml.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelations = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// No byte-order mark; CheckCharacters makes the writer throw on characters XML cannot carry,
    /// which is why cell text passes through Clean first.
    /// </summary>
    private static readonly XmlWriterSettings Settings = new()
    {
        Async = false,
        Encoding = new UTF8Encoding(false),
        CheckCharacters = true
    };

    /// <summary>Excel's cell-string ceiling; a longer value makes Excel reject the package.</summary>
    private const int MaxText = 32_767;

    /// <summary>Excel's worksheet-name ceiling.</summary>
    private const int MaxSheetName = 31;

    /// <summary>Excel's outline depth ceiling (levels 1–7).</summary>
    private const int MaxOutline = 7;

    #region Writing
    /// <summary>
    /// Returns the number of data rows written; heading and totals rows are not counted.
    /// </summary>
    public async Task<long> WriteAsync(ListExportSheet sheet, IAsyncEnumerable<object[]> rows,
        Stream output, Action<long> written, CancellationToken cancellationToken)
    {
        // One style table shared by both sheets and written last, after every index it hands out
        // is known.
        var styles = new Styles();
        // The info name is fixed first with no rival, so only the data sheet's name is altered if
        // the two collide.
        var info = SheetName(sheet.Localizer["Lists.Export.Info"], null);
        var data = SheetName(sheet.Title, info);
        // leaveOpen is true, so the caller's stream stays open; disposing the archive finishes the
        // zip before the count is returned.
        using (var package = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            Part(package, "[Content_Types].xml", xml => WriteContentTypes(xml));
            // Root relationship pointing the package at the workbook part.
            Part(package, "_rels/.rels", xml => WriteRelations(xml, [("rId1", Relations + "/officeDocument", "xl/workbook.xml")]));
            Part(package, "xl/workbook.xml", xml => WriteWorkbook(xml, data, info, sheet));
            // rId1 and rId2 must match the "rId" + sheetId values written in WriteWorkbook, so
            // sheet1 is the data sheet and sheet2 the info sheet.
            Part(package, "xl/_rels/workbook.xml.rels", xml => WriteRelations(xml, [
                ("rId1", Relations + "/worksheet", "worksheets/sheet1.xml"),
                ("rId2", Relations + "/worksheet", "worksheets/sheet2.xml"),
                ("rId3", Relations + "/styles", "styles.xml")]));
            long count;
            // Written inline rather than through Part, because Part takes a synchronous delegate
            // and the rows are enumerated asynchronously; the entry is disposed before the next
            // one is created, since a zip in create mode writes one entry at a time.
            await using (var stream = package.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Fastest).Open())
            using (var xml = XmlWriter.Create(stream, Settings))
                count = await WriteDataAsync(xml, sheet, styles, rows, written, cancellationToken);
            Part(package, "xl/worksheets/sheet2.xml", xml => WriteInfo(xml, sheet, styles));
            Part(package, "xl/styles.xml", styles.Write);
            return count;
        }
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static async Task<long> WriteDataAsync(XmlWriter xml, ListExportSheet sheet,
        Styles styles, IAsyncEnumerable<object[]> rows, Action<long> written,
        CancellationToken cancellationToken)
    {
        // Declares the part standalone.
        xml.WriteStartDocument(true);
        xml.WriteStartElement("worksheet", Main);
        // summaryBelow="0" treats the row above a group as its summary, matching headings that are
        // written before their detail rows.
        if (sheet.HasHeadings)
        {
            xml.WriteStartElement("sheetPr", Main);
            xml.WriteStartElement("outlinePr", Main);
            xml.WriteAttributeString("summaryBelow", "0");
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        // Freezes row 1 so the header stays visible while scrolling.
        xml.WriteStartElement("sheetViews", Main);
        xml.WriteStartElement("sheetView", Main);
        xml.WriteAttributeString("workbookViewId", "0");
        xml.WriteStartElement("pane", Main);
        xml.WriteAttributeString("ySplit", "1");
        xml.WriteAttributeString("topLeftCell", "A2");
        xml.WriteAttributeString("activePane", "bottomLeft");
        xml.WriteAttributeString("state", "frozen");
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteStartElement("sheetFormatPr", Main);
        xml.WriteAttributeString("defaultRowHeight", "15");
        // Data rows sit at the depth of the group count, so the sheet-wide level is capped the
        // same way StartRow caps each row.
        if (sheet.HasHeadings) xml.WriteAttributeString("outlineLevelRow", Number(Math.Min(MaxOutline, sheet.Groups.Count)));
        xml.WriteEndElement();
        xml.WriteStartElement("cols", Main);
        // Pixels are turned into character widths and clamped: 210 px gives 30, while 20 px gives
        // about 2.86 and is raised to 6.
        for (var i = 0; i < sheet.Columns.Count; i++) WriteColumn(xml, i + 1, Math.Clamp(sheet.Columns[i].Pixels / 7d, 6d, 100d));
        xml.WriteEndElement();
        xml.WriteStartElement("sheetData", Main);
        xml.WriteStartElement("row", Main);
        xml.WriteAttributeString("r", "1");
        // The header row uses the preset bold style at index 1.
        for (var i = 0; i < sheet.Columns.Count; i++) Text(xml, Cell(i, 1), sheet.Columns[i].Header, style: Styles.Header);
        xml.WriteEndElement();
        var count = 0L;
        object[]? previous = null;
        // The last row number written; it begins at 1 for the header and is advanced by every
        // heading, data and totals row.
        var line = 1;
        await foreach (var row in rows.WithCancellation(cancellationToken))
        {
            // Totals for groups that end between the previous row and this one come before this
            // row's headings; the first row has nothing to close.
            if (previous is not null) Closing(row);
            // Headings for groups that open at this row, each at its own outline level.
            foreach (var heading in sheet.Headings(previous, row))
            {
                StartRow(xml, ++line, heading.Level);
                Text(xml, Cell(0, line), heading.Text, style: Styles.Heading);
                xml.WriteEndElement();
            }
            // Data rows sit one level per group, so with three groups every data row gets outline
            // level 3.
            StartRow(xml, ++line, sheet.HasHeadings ? sheet.Groups.Count : 0);
            // Looks and rule outcomes are indexed by column position, in step with sheet.Columns.
            var (looks, outcomes) = sheet.Style(row);
            for (var i = 0; i < sheet.Columns.Count; i++)
                WriteValue(xml, sheet, sheet.Columns[i], ListExportSheet.Value(row, sheet.Columns[i]),
                    Cell(i, line), outcomes[i], looks[i], styles);
            xml.WriteEndElement();
            // Reports the running data-row count after each row is finished.
            written(++count);
            previous = row;
        }
        // Flushes the totals still open after the last row; with no rows at all, it is called with
        // both previous and next null.
        Closing(null);
        xml.WriteEndElement();
        // Autofilter on the flat path; totals rows would corrupt the header.
        if (!sheet.HasHeadings && sheet.Totals is null && sheet.Columns.Count > 0)
        {
            xml.WriteStartElement("autoFilter", Main);
            // Covers the header and every written row: with 3 columns and 10 data rows the range
            // is A1:C11.
            xml.WriteAttributeString("ref", "A1:" + Cell(sheet.Columns.Count - 1, line));
            xml.WriteEndElement();
        }

        xml.WriteEndElement();

        return count;

        // Local function that shares previous and line with the loop, so totals rows take the next
        // row numbers in sequence.
        void Closing(object[]? next)
        {
            foreach (var total in sheet.Closing(previous, next))
            {
                // Negative levels are raised to 0, which leaves the row outside any outline.
                StartRow(xml, ++line, sheet.HasHeadings ? Math.Max(0, total.Level) : 0);
                WriteTotal(xml, sheet, total, line, styles);
                xml.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// A cell keeps its number so the stored type decides formatting.
    /// The rule's own <see cref="ListRuleResult.Format"/> beats the column convention.
    /// </summary>
    private static void WriteValue(XmlWriter xml, ListExportSheet sheet, ListExportColumn column, object? value,
        string cell, ListRuleResult? rule, ListExportStyle look, Styles styles)
    {
        // Only decimal and DateTime values become numeric cells; every other type, including other
        // numeric types, goes to the text path.
        switch (value)
        {
            case decimal number:
                Numeric(xml, cell, number.ToString(System.Globalization.CultureInfo.InvariantCulture), styles.Of(NumberFormat(column, rule), look));
                return;
            // Dates before 1900 fall through to text, since Excel's date serials start in 1900;
            // "R" keeps the full double of the serial.
            case DateTime date when date.Year >= 1900:
                Numeric(xml, cell, date.ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture), styles.Of(DateFormat(column, rule), look));
                return;
            // A null value with a look still reaches the default branch and becomes a styled cell
            // with no content.
            case null when look == ListExportStyle.None:
                return; // an empty cell needs no markup
            default:
                // Text with no number format; sheet.Text decides how the value is shown.
                Text(xml, cell, sheet.Text(column, value), style: styles.Of("", look));
                return;
        }
    }

    /// <summary>Totals row values per column; counts keep an integer format.</summary>
    private static void WriteTotal(XmlWriter xml, ListExportSheet sheet, ListExportTotal total, int line, Styles styles)
    {
        // One fixed look for every cell of a totals row, so all of them share a single style
        // entry.
        var look = new ListExportStyle(ListRuleColor.Default, ListRuleColor.Totals, true, false);
        // Column 0 carries the label, so the value loop starts at column 1.
        Text(xml, Cell(0, line), total.Label, style: styles.Of("", look));
        for (var i = 1; i < sheet.Columns.Count; i++)
        {
            // A column without a total still gets a styled empty cell, so the row's fill runs
            // across the whole row.
            if (total.Cells[i] is not { } c) { Text(xml, Cell(i, line), "", style: styles.Of("", look)); continue; }
            switch (c.Value)
            {
                case decimal number:
                    // Counts always show as whole numbers ("#,##0"); other sums follow the
                    // column's number format with no rule applied.
                    Numeric(xml, Cell(i, line), number.ToString(System.Globalization.CultureInfo.InvariantCulture), styles.Of(c.IsCount ? Decimals(0) : NumberFormat(sheet.Columns[i], null), look));
                    break;
                case DateTime date when date.Year >= 1900:
                    Numeric(xml, Cell(i, line), date.ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture), styles.Of(DateFormat(sheet.Columns[i], null), look));
                    break;
                default:
                    Text(xml, Cell(i, line), sheet.Text(sheet.Columns[i], c), style: styles.Of("", look));
                    break;
            }
        }
    }

    /// <summary>The rule's format wins over the column convention.</summary>
    private static string NumberFormat(ListExportColumn column, ListRuleResult? rule)
    {
        // Integer, Currency and Volume map to 0, 2 and 4 decimals; any other rule format falls
        // through to the column's own format.
        switch (rule?.Format)
        {
            case ListValueFormat.Integer: return Decimals(0);
            case ListValueFormat.Currency: return Decimals(2);
            case ListValueFormat.Volume: return Decimals(4);
        }

        // A format such as "N3" gives 3 decimals and "#,##0.000", "N20" is clamped to 10, while
        // "N" alone or anything else gives 2 decimals.
        var format = column.Field.Format;
        return format is ['N' or 'n', _, ..] && int.TryParse(format.AsSpan(1), System.Globalization.CultureInfo.InvariantCulture, out var decimals)
            ? Decimals(Math.Clamp(decimals, 0, 10))
            : Decimals(2);
    }

    /// <summary>
    /// Builds a grouped pattern: 0 gives "#,##0" and 2 gives "#,##0.00".
    /// </summary>
    private static string Decimals(int decimals) => decimals == 0 ? "#,##0" : "#,##0." + new string('0', decimals);

    /// <summary>The rule's format first, then the column's; a date and time otherwise.</summary>
    private static string DateFormat(ListExportColumn column, ListRuleResult? rule) => rule?.Format switch
    {
        ListValueFormat.Date => "yyyy\\-mm\\-dd",
        ListValueFormat.DateTime => "yyyy\\-mm\\-dd hh:mm",
        ListValueFormat.Time => "hh:mm",
        _ => column.Field.Format switch
        {
            "d" => "yyyy\\-mm\\-dd",
            "MM.yyyy" => "mm.yyyy",
            _ => "yyyy\\-mm\\-dd hh:mm"
        }
    };

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void WriteInfo(XmlWriter xml, ListExportSheet sheet, Styles styles)
    {
        xml.WriteStartElement("worksheet", Main);
        xml.WriteStartElement("cols", Main);
        // Two fixed columns: a narrow label column and a wide value column.
        WriteColumn(xml, 1, 24);
        WriteColumn(xml, 2, 90);
        xml.WriteEndElement();
        xml.WriteStartElement("sheetData", Main);
        // The info sheet has no header row, so its first field is on row 1.
        var line = 0;
        foreach (var field in sheet.Info)
        {
            StartRow(xml, ++line);
            // Labels reuse the bold header style; values get a style built from an empty look.
            Text(xml, Cell(0, line), field.Label, style: Styles.Header);
            Text(xml, Cell(1, line), field.Value, style: styles.Of("", ListExportStyle.None));
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>Writes one package part with the fastest compression.</summary>
    private static void Part(ZipArchive package, string name, Action<XmlWriter> write)
    {
        // The writer is disposed before the entry stream (reverse order of the usings), so its
        // buffered output is flushed into the entry.
        using var stream = package.CreateEntry(name, CompressionLevel.Fastest).Open();
        using var xml = XmlWriter.Create(stream, Settings);
        write(xml);
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void WriteContentTypes(XmlWriter xml)
    {
        xml.WriteStartElement("Types", ContentTypes);
        // Default types cover every .rels and .xml part; the overrides below give the four
        // workbook parts their specific types.
        foreach (var (extension, type) in new[] { ("rels", "application/vnd.openxmlformats-package.relationships+xml"), ("xml", "application/xml") })
        {
            xml.WriteStartElement("Default", ContentTypes);
            xml.WriteAttributeString("Extension", extension);
            xml.WriteAttributeString("ContentType", type);
            xml.WriteEndElement();
        }
        foreach (var (part, type) in new[] {
            ("/xl/workbook.xml", "sheet.main+xml"), ("/xl/worksheets/sheet1.xml", "worksheet+xml"),
            ("/xl/worksheets/sheet2.xml", "worksheet+xml"), ("/xl/styles.xml", "styles+xml") })
        {
            xml.WriteStartElement("Override", ContentTypes);
            xml.WriteAttributeString("PartName", part);
            // Each short suffix is appended to the common SpreadsheetML content-type prefix.
            xml.WriteAttributeString("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml." + type);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void WriteRelations(XmlWriter xml, (string Id, string Type, string Target)[] relations)
    {
        xml.WriteStartElement("Relationships", PackageRelations);
        // Writes one Relationship element for each (Id, Type, Target) tuple, in the order given.
        foreach (var (id, type, target) in relations)
        {
            xml.WriteStartElement("Relationship", PackageRelations);
            xml.WriteAttributeString("Id", id);
            xml.WriteAttributeString("Type", type);
            xml.WriteAttributeString("Target", target);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void WriteWorkbook(XmlWriter xml, string data, string info, ListExportSheet sheet)
    {
        xml.WriteStartElement("workbook", Main);
        // Binds the r prefix on the root so the r:id attributes below serialize with it.
        xml.WriteAttributeString("xmlns", "r", null, Relations);
        xml.WriteStartElement("sheets", Main);
        foreach (var (name, id) in new[] { (data, "1"), (info, "2") })
        {
            xml.WriteStartElement("sheet", Main);
            xml.WriteAttributeString("name", name);
            xml.WriteAttributeString("sheetId", id);
            // Links sheetId 1 and 2 to rId1 and rId2 in workbook.xml.rels.
            xml.WriteAttributeString("r", "id", Relations, "rId" + id);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
        xml.WriteStartElement("definedNames", Main);
        xml.WriteStartElement("definedName", Main);
        // Print titles scoped to the first sheet, repeating row 1 on every printed page.
        xml.WriteAttributeString("name", "_xlnm.Print_Titles");
        xml.WriteAttributeString("localSheetId", "0");
        // The name is quoted and apostrophes doubled: "Q1's" becomes 'Q1''s'!$1:$1.
        xml.WriteString("'" + data.Replace("'", "''", StringComparison.Ordinal) + "'!$1:$1");
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>
    /// Turns a title into a valid worksheet name: reserved characters become spaces, the
    /// name is cut to Excel's ceiling and kept distinct from <paramref name="other"/>.
    /// </summary>
    internal static string SheetName(string title, string? other)
    {
        // Reserved and control characters become spaces, then surrounding spaces and apostrophes
        // are trimmed, with spaces trimmed again after the apostrophes.
        var name = new string(title.Select(c => "[]:*?/\\".Contains(c) || char.IsControl(c) ? ' ' : c).ToArray())
            .Trim().Trim('\'').Trim();
        // A title with nothing left becomes "1"; otherwise it is cut to 31 characters and any
        // trailing spaces from the cut are removed.
        name = name.Length == 0 ? "1" : name[..Math.Min(MaxSheetName, name.Length)].TrimEnd();

        // Compared without case: a data title "info" beside an info sheet "Info" becomes "info 2",
        // and the cut to 29 keeps the result within 31.
        return string.Equals(name, other, StringComparison.OrdinalIgnoreCase)
            ? name[..Math.Min(MaxSheetName - 2, name.Length)] + " 2"
            : name;
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void WriteColumn(XmlWriter xml, int index, double width)
    {
        xml.WriteStartElement("col", Main);
        // min and max equal, so each element sizes a single column.
        xml.WriteAttributeString("min", Number(index));
        xml.WriteAttributeString("max", Number(index));
        // At most two decimals in invariant form: 30.857 is written as "30.86".
        xml.WriteAttributeString("width", width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        xml.WriteAttributeString("customWidth", "1");
        xml.WriteEndElement();
    }

    /// <summary>
    /// Leaves the row element open; the caller writes its cells and then closes it with
    /// WriteEndElement.
    /// </summary>
    private static void StartRow(XmlWriter xml, int line, int level = 0)
    {
        xml.WriteStartElement("row", Main);
        xml.WriteAttributeString("r", Number(line));
        // Level 0 writes no attribute; higher levels are capped at 7.
        if (level > 0) xml.WriteAttributeString("outlineLevel", Number(Math.Min(MaxOutline, level)));
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void Text(XmlWriter xml, string cell, string? text, int style)
    {
        xml.WriteStartElement("c", Main);
        xml.WriteAttributeString("r", cell);
        // The style index is always written, so even an empty cell carries its fill and font.
        xml.WriteAttributeString("s", Number(style));
        // Empty text, including text that Clean empties completely, leaves a cell with only its
        // reference and style.
        if (Clean(text) is { Length: > 0 } value)
        {
            // Inline strings store the text in the cell itself, so no shared string table part is
            // needed.
            xml.WriteAttributeString("t", "inlineStr");
            xml.WriteStartElement("is", Main);
            xml.WriteStartElement("t", Main);
            // Without xml:space="preserve", leading and trailing whitespace in the text would not
            // be kept.
            if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1])) xml.WriteAttributeString("xml", "space", null, "preserve");
            xml.WriteString(value);
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
    private static void Numeric(XmlWriter xml, string cell, string value, int style)
    {
        // No t attribute, so the cell's default number type applies and the style's number format
        // controls how it is shown.
        xml.WriteStartElement("c", Main);
        xml.WriteAttributeString("r", cell);
        xml.WriteAttributeString("s", Number(style));
        xml.WriteElementString("v", Main, value);
        xml.WriteEndElement();
    }

    /// <summary>Fits Excel's cell-string ceiling and strips what XML cannot carry.</summary>
    internal static string Clean(string text)
    {
        // Truncate on a complete code point: a lone surrogate at the tail is itself
        // invalid XML and would reject the whole sheet exactly as a NUL does.
        if (text.Length > MaxText) text = text[..(char.IsHighSurrogate(text[MaxText - 1]) ? MaxText - 1 : MaxText)];
        try
        {
            // Fast path: returns the text unchanged when every character is valid and throws
            // otherwise.
            return XmlConvert.VerifyXmlChars(text);
        }
        catch (XmlException)
        {
            // Slow path: rebuilds the text keeping valid characters and complete surrogate pairs,
            // so "a\0b" becomes "ab".
            var cleaned = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                // IsXmlSurrogatePair takes the low half first; a valid pair is copied whole and i
                // skips past its low half, while lone surrogates fail IsXmlChar and are dropped.
                if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                    cleaned.Append(text[i]).Append(text[++i]);
                else if (XmlConvert.IsXmlChar(text[i])) cleaned.Append(text[i]);
            }
            return cleaned.ToString();
        }
    }

    /// <summary>
    /// Turns a zero-based column and a one-based row into a reference such as Cell(2, 11) = "C11".
    /// </summary>
    internal static string Cell(int column, int line)
    {
        var name = "";
        // Bijective base 26 with no zero digit: column 25 gives Z, column 26 gives value 27, whose
        // letters are A then A, so "AA", and column 27 gives "AB".
        for (var value = column + 1; value > 0; value = (value - 1) / 26)
        {
            var letter = (char)('A' + (value - 1) % 26);
            name = letter + name;
        }

        return name + Number(line);
    }

    private static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    #endregion

    #region Styles
    /// <summary>
    /// Collects the workbook's cell formats: each combination of number format and look
    /// gets one cellXfs entry, reused by every cell that needs it.
    /// </summary>
    private sealed class Styles
    {
        /// <summary>
        /// Indices of the preset cellXfs entries below: 1 is a bold font on the first gray fill, 2
        /// a bold font on the second.
        /// </summary>
        public const int Header = 1, Heading = 2;
        /// <summary>
        /// Caches each format-and-look pair so repeated requests return the same cellXfs index.
        /// </summary>
        private readonly Dictionary<(string Format, ListExportStyle Look), int> _styles = [];
        private readonly List<string> _formats = [];
        /// <summary>
        /// Font 0 is the plain default and font 1 the bold font the presets use.
        /// </summary>
        private readonly List<(string? Color, bool Bold, bool Italic)> _fonts = [(null, false, false), (null, true, false)];
        /// <summary>
        /// Solid fill colors only; the two required fills (none and gray125) are written ahead of
        /// them, so list position n becomes fillId n + FirstFill.
        /// </summary>
        private readonly List<string> _fills = ["E5E7EB", "F3F4F6"];
        /// <summary>
        /// Preset cellXfs: 0 is the default, 1 uses fill 2 and 2 uses fill 3, both with font 1.
        /// </summary>
        private readonly List<(int Format, int Font, int Fill)> _cells = [(0, 0, 0), (0, 1, 2), (0, 1, 3)];
        private const int FirstFill = 2;
        /// <summary>
        /// Custom number format ids start at 164, above the built-in range.
        /// </summary>
        private const int FirstFormat = 164;

        public int Of(string format, ListExportStyle look)
        {
            if (_styles.TryGetValue((format, look), out var index)) return index;
            var font = Index(_fonts, (look.TextColor, look.Bold, look.Italic));
            // A look with no background keeps fill 0; the first new color lands at list index 2
            // and so gets fillId 4.
            var fill = look.BackgroundColor is { } color ? FirstFill + Index(_fills, color) : 0;
            // An empty format uses numFmtId 0, the General format, and adds no numFmt entry.
            _cells.Add((format.Length == 0 ? 0 : FirstFormat + Index(_formats, format), font, fill));
            // The new entry's position in cellXfs is both the cached value and the s attribute
            // written on cells.
            return _styles[(format, look)] = _cells.Count - 1;
        }

        /// <summary>Returns the position of a value, appending it when it is not yet listed.</summary>
        private static int Index<T>(List<T> list, T value)
        {
            // Linear search using value equality, so equal tuples or strings share one entry.
            var found = list.IndexOf(value);
            if (found >= 0) return found;
            list.Add(value);

            return list.Count - 1;
        }

        [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
        public void Write(XmlWriter xml)
        {
            // Children follow the stylesheet schema order: numFmts, fonts, fills, borders,
            // cellStyleXfs, cellXfs, cellStyles.
            xml.WriteStartElement("styleSheet", Main);
            // numFmts is left out entirely when no custom format has been used.
            if (_formats.Count > 0)
            {
                Start(xml, "numFmts", _formats.Count);
                for (var i = 0; i < _formats.Count; i++)
                {
                    xml.WriteStartElement("numFmt", Main);
                    xml.WriteAttributeString("numFmtId", Number(FirstFormat + i));
                    xml.WriteAttributeString("formatCode", _formats[i]);
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }
            Start(xml, "fonts", _fonts.Count);
            foreach (var font in _fonts)
            {
                xml.WriteStartElement("font", Main);
                if (font.Bold) Empty(xml, "b");
                if (font.Italic) Empty(xml, "i");
                Empty(xml, "sz", ("val", "11"));
                // Colors are stored as six hex digits and get an opaque FF alpha in front.
                if (font.Color is { } color) Empty(xml, "color", ("rgb", "FF" + color));
                Empty(xml, "name", ("val", "Calibri"));
                Empty(xml, "family", ("val", "2"));
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            // The count includes the two required leading fills.
            Start(xml, "fills", FirstFill + _fills.Count);
            foreach (var type in new[] { "none", "gray125" })
            {
                xml.WriteStartElement("fill", Main);
                Empty(xml, "patternFill", ("patternType", type));
                xml.WriteEndElement();
            }
            foreach (var color in _fills)
            {
                xml.WriteStartElement("fill", Main);
                xml.WriteStartElement("patternFill", Main);
                xml.WriteAttributeString("patternType", "solid");
                Empty(xml, "fgColor", ("rgb", "FF" + color));
                // Indexed color 64 is the system foreground color used as the pattern's
                // background.
                Empty(xml, "bgColor", ("indexed", "64"));
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            // A single empty border that every xf refers to through borderId 0.
            Start(xml, "borders", 1);
            xml.WriteStartElement("border", Main);
            foreach (var name in new[] { "left", "right", "top", "bottom", "diagonal" }) Empty(xml, name);
            xml.WriteEndElement();
            xml.WriteEndElement();
            Start(xml, "cellStyleXfs", 1);
            Empty(xml, "xf", ("numFmtId", "0"), ("fontId", "0"), ("fillId", "0"), ("borderId", "0"));
            xml.WriteEndElement();
            // One xf per _cells entry, in order, so each index handed out by Of points at its own
            // entry.
            Start(xml, "cellXfs", _cells.Count);
            // Apply flags are set only where a non-default format, font or fill is used.
            foreach (var (format, font, fill) in _cells)
                Empty(xml, "xf", ("numFmtId", Number(format)), ("fontId", Number(font)),
                    ("fillId", Number(fill)), ("borderId", "0"), ("xfId", "0"),
                    ("applyNumberFormat", format > 0 ? "1" : "0"), ("applyFont", font > 0 ? "1" : "0"),
                    ("applyFill", fill > 0 ? "1" : "0"));
            xml.WriteEndElement();
            Start(xml, "cellStyles", 1);
            Empty(xml, "cellStyle", ("name", "Normal"), ("xfId", "0"), ("builtinId", "0"));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "XmlWriter.Write* returns the receiver; chaining is the documented usage")]
        private static void Start(XmlWriter xml, string name, int count)
        {
            xml.WriteStartElement(name, Main);
            xml.WriteAttributeString("count", Number(count));
        }

        /// <summary>
        /// Writes an element with no content, carrying only the given attributes.
        /// </summary>
        private static void Empty(XmlWriter xml, string name, params (string Name, string Value)[] attributes)
        {
            xml.WriteStartElement(name, Main);
            foreach (var (attribute, value) in attributes) xml.WriteAttributeString(attribute, value);
            xml.WriteEndElement();
        }
    }
    #endregion
}
