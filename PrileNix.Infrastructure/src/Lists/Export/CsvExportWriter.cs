using System.Runtime.CompilerServices;
using System.Text;
using PrileNix.Contracts.Lists;

namespace PrileNix.Infrastructure.Lists.Export;

// Žurnalo CSV-as: BOM (kad Excel atpažintų UTF-8), CRLF, skyriklis pagal kultūrą
// (dešimtainis kablelis → kabliataškis) ir viena bendra kabučių taisyklė. Formulių įterpimas
// neutralizuojamas apostrofu, išskyrus akivaizdžiai nekenksmingus skaičius ir telefono numerius.
internal sealed class CsvExportWriter : IListExportWriter
{
    public async Task<long> WriteAsync(ListExportSheet sheet, IAsyncEnumerable<object?[]> rows, Stream output,
        Action<long> written, CancellationToken cancellationToken)
    {
        // Comma-decimal cultures get ';' so "1,5" stays one field.
        var separator = sheet.Culture.NumberFormat.NumberDecimalSeparator == "," ? ';' : ',';
        // The BOM comes from UTF8Encoding(true); leaveOpen keeps the caller's stream usable after
        // disposal.
        await using var writer = new StreamWriter(output, new UTF8Encoding(true), leaveOpen: true) { NewLine = "\r\n" };

        // Headers are quoted but not formula-neutralised.
        await writer.WriteLineAsync(string.Join(separator, sheet.Columns.Select(c => Quote(c.Header, separator))));
        long count = 0;
        var line = new StringBuilder();
        await foreach (var row in rows.WithCancellation(cancellationToken))
        {
            line.Clear();
            for (var i = 0; i < sheet.Columns.Count; i++)
            {
                if (i > 0) line.Append(separator);
                line.Append(Quote(Value(sheet, sheet.Columns[i], ListExportSheet.Value(row, sheet.Columns[i])), separator));
            }
            await writer.WriteLineAsync(line, cancellationToken);
            // Reports the running row count after each line; the header is not counted.
            written(++count);
        }
        return count;
    }

    /// <summary>
    /// Decimals keep up to 12 fraction digits with no grouping, e.g. 1234.5 becomes "1234,5" under
    /// a comma culture.
    /// </summary>
    private static string Value(ListExportSheet sheet, ListExportColumn column, object? value) => value switch
    {
        null => "",
        // Skaičius — technine forma su ta pačia skyriklio taisykle, bet be tūkstantukų.
        decimal number => number.ToString("0.############", new System.Globalization.NumberFormatInfo
        {
            NumberDecimalSeparator = sheet.Culture.NumberFormat.NumberDecimalSeparator
        }),
        DateTime date => date.ToString(column.Field.Format == "d" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        string text => Harmless(sheet.Text(column, text)),
        _ => sheet.Text(column, value)
    };

    private static readonly char[] FormulaMarkers = ['=', '+', '-', '@', '\t', '\r', '\n'];

    // Excel vykdo formulę, jei laukas prasideda vienu iš šių simbolių: tokiam tekstui pridedamas
    // apostrofas, o skaičius ar telefono numeris su ženklu — ne (iškraipytume).
    internal static string Harmless(string text)
    {
        if (text.Length == 0 || Array.IndexOf(FormulaMarkers, text[0]) < 0) return text;
        // A leading sign followed only by digits, spaces, brackets, dashes, dots or commas stays
        // unchanged, e.g. "+370 (5) 123-45" or "-12,5"; "+A1" becomes "'+A1".
        return text[0] is '+' or '-' && text.AsSpan(1).IndexOfAnyExcept("0123456789 ()-.,") < 0
            ? text
            : "'" + text;
    }

    // Globali RFC 4180 taisyklė: kabutės — tik tada, kai be jų lauko turinys būtų iškraipytas.
    private static string Quote(string text, char separator) =>
        text.AsSpan().IndexOfAny([separator, '"', '\r', '\n']) >= 0
            || text.Length > 0 && (text[0] == ' ' || text[^1] == ' ')
                ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
                : text;
}
