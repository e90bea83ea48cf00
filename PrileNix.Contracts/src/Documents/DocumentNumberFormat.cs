/*
 * Validates document number templates and renders numbers from them. A template mixes literal text
 * with brace tokens such as {SYMBOL}, {SCOPE}, {YYYY}, {YY}, {MM}, {N} or {N:width}. Parse splits
 * the template into literal and token pieces, and both Validate and Format walk those pieces.
 * PeriodKey turns a date into the year or year-month key for a numbering period.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PrileNix.Contracts.Documents;

public sealed record DocumentNumberPreview(bool Valid, string Error, string Next);

public static partial class DocumentNumberFormat
{
    public const string Default = "{SYMBOL}/{YYYY}/{N:6}";
    public const string DefaultScoped = "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}";
    public const int MaxLength = 64;
    public const int MaxSymbolLength = 10;
    public const int MaxNumberLength = 32;

    [GeneratedRegex(@"^[A-Za-z0-9\-]+$")]
    private static partial Regex SymbolPattern();

    /// <summary>
    /// Returns null when the template is valid, otherwise an error key; checking stops at the first
    /// failure.
    /// </summary>
    public static string? Validate(string symbol, string format, NumberingPeriod period, bool scoped = false)
    {
        // The symbol is trimmed before the length and pattern checks, so surrounding spaces do not
        // cause a rejection.
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Trim().Length > MaxSymbolLength || !SymbolPattern().IsMatch(symbol.Trim()))
            return "document_symbol_invalid";
        if (string.IsNullOrWhiteSpace(format) || format.Length > MaxLength)
            return "document_format_invalid";
        var tokens = new List<string>();
        foreach (var (literal, token) in Parse(format))
        {
            if (token is null)
            {
                // A brace that did not form a token, as in "{N:}" or "{X", rejects the whole
                // format.
                if (literal.Contains('{') || literal.Contains('}'))
                    return "document_format_invalid";
                continue;
            }
            if (!IsKnown(token))
                return "document_format_invalid";
            // Width variants collapse to N, so a format holding both {N} and {N:6} counts two
            // counters and fails.
            tokens.Add(token.StartsWith('N') ? "N" : token);
        }
        if (tokens.Count(t => t == "N") != 1)
            return "document_format_no_counter";
        // SCOPE must appear exactly when scoped is true, so an unscoped format that contains it is
        // rejected.
        if (tokens.Contains("SCOPE") != scoped)
            return scoped ? "document_format_no_scope" : "document_format_invalid";
        // YY alone satisfies the year rule, and monthly numbering also needs MM.
        if (!(tokens.Contains("YYYY") || tokens.Contains("YY"))
            || (period == NumberingPeriod.Month && !tokens.Contains("MM")))
            return "document_format_no_period";
        return null;
    }

    /// <summary>
    /// Format does no validation, and unknown tokens are copied through as their literal text. With
    /// counter 42, {N:6} renders as "000042", while a counter longer than the width is not
    /// truncated.
    /// </summary>
    public static string Format(string format, string symbol, DateOnly date, long counter, string? scope = null)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (literal, token) in Parse(format))
        {
            sb.Append(token switch
            {
                null => literal,
                "SYMBOL" => symbol,
                "SCOPE" => scope ?? "",
                "YYYY" => date.Year.ToString("D4", CultureInfo.InvariantCulture),
                "YY" => (date.Year % 100).ToString("D2", CultureInfo.InvariantCulture),
                "MM" => date.Month.ToString("D2", CultureInfo.InvariantCulture),
                "N" => counter.ToString(CultureInfo.InvariantCulture),
                _ when token.StartsWith("N:", StringComparison.Ordinal)
                    => counter.ToString("D" + token[2..], CultureInfo.InvariantCulture),
                _ => literal
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Monthly numbering gives a year-month key, and any other period gives the four-digit year.
    /// </summary>
    public static string PeriodKey(NumberingPeriod period, DateOnly date)
        => period == NumberingPeriod.Month
            ? date.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            : date.Year.ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Widths from 1 to 10 are accepted, and NumberStyles.None rules out signs and spaces in the
    /// width.
    /// </summary>
    private static bool IsKnown(string token)
        => token is "SYMBOL" or "SCOPE" or "YYYY" or "YY" or "MM" or "N"
           || (token.StartsWith("N:", StringComparison.Ordinal)
               && int.TryParse(token[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var width)
               && width >= 1 && width <= 10);

    private static IEnumerable<(string Literal, string? Token)> Parse(string format)
    {
        int pos = 0;
        foreach (Match match in TokenPattern().Matches(format))
        {
            // Text before the first match or between matches is yielded as a literal with a null
            // token.
            if (match.Index > pos)
                yield return (format[pos..match.Index], null);
            // Tokens are upper-cased here, so {yyyy} is treated as {YYYY}. The raw match is kept
            // as the literal for Format's fallback.
            yield return (match.Value, match.Groups[1].Value.ToUpperInvariant());
            pos = match.Index + match.Length;
        }
        if (pos < format.Length)
            yield return (format[pos..], null);
    }

    [GeneratedRegex(@"\{([A-Za-z]+(?::\d+)?)\}")]
    private static partial Regex TokenPattern();
}
