using System.Xml;

namespace PrileNix.Sales.Contracts;

public static class SalesDocumentNotes
{
    public const int MaxLength = 2000;

    public static string? Normalize(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        // Turn CRLF, CR and vertical tab into a single LF and drop every
        // character that XML cannot hold.
        var normalized = notes
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\v', '\n');

        // XmlConvert.IsXmlChar rejects each surrogate half on its own, so surrogates are kept
        // explicitly to preserve characters outside the BMP.
        normalized = new string(normalized
            .Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
            .ToArray())
            .Trim();

        // Notes that held only dropped or whitespace characters also become null.
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Ordinal containment check makes repeated appends of the same text a no-op.
    /// </summary>
    public static string With(string? notes, string text)
        => string.IsNullOrWhiteSpace(notes) ? text : notes.Contains(text, StringComparison.Ordinal) ? notes : $"{notes.TrimEnd()}\n{text}";
}
