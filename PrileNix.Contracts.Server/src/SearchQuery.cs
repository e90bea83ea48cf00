using System.Text;

namespace PrileNix.Contracts.Server;

/// <summary>One autocomplete lookup, prepared once — the trimmed Text is kept for exact comparisons and the escaped
/// patterns are what SQL sees (the wildcard characters of the typed text are escaped first, then the wildcards are added).
/// <see cref="Permissions"/> are the rights of whoever asks; an empty set by default.</summary>
public sealed class SearchQuery(string text, int limit)
{
    public string Text { get; } = text.Trim();
    public int Limit { get; } = limit;
    /// <summary>
    /// Backslash is doubled first; otherwise the escapes added for % and _ would be doubled too.
    /// "50%_a\b" becomes "%50\%\_a\\b%", so the SQL must use backslash as its LIKE escape.
    /// </summary>
    public string Contains { get; } = "%" + text.Trim().Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
    public string StartsWith { get; } = text.Trim().Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
    public string? TaxIdDigits { get; } = TaxDigits(text.Trim());
    public IReadOnlySet<string> Permissions { get; init; } = new HashSet<string>();

    /// <summary>8–12 digits once spaces and hyphens are dropped, after an optional two-letter prefix; otherwise null.</summary>
    private static string? TaxDigits(string text)
    {
        // The prefix is stripped only from text longer than two characters whose first two are
        // letters. "DE 123-456-789" leaves nine digits.
        var value = text.Length > 2 && char.IsLetter(text[0]) && char.IsLetter(text[1]) ? text[2..] : text;
        var digits = new StringBuilder();

        // Any other character, such as a third letter or a dot, means the text is not a tax id.
        foreach (var character in value)
            if (char.IsAsciiDigit(character))
                digits.Append(character);
            else if (character is not (' ' or '-'))
                return null;

        var count = digits.Length;

        // "12 34" gives four digits and empty text gives none; both yield null.
        return count is >= 8 and <= 12 ? digits.ToString() : null;
    }
}
