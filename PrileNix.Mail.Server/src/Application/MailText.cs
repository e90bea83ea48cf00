/*
 * Plain-text helpers for mail: preview snippets, accent-free search text, address and
 * reference-number extraction, recipient parsing, and HTML to text conversion both ways.
 */
using MimeKit;
using PrileNix.Domain;
using System.Text.RegularExpressions;

namespace PrileNix.Mail.Server.Application;

public static partial class MailText
{
    /// <summary>
    /// Null becomes "", whitespace runs collapse to one space, and the result is trimmed and capped
    /// at 300 characters.
    /// </summary>
    public static string Snippet(string text) { var value = WhitespaceRegex().Replace(text ?? "", " ").Trim(); return value.Length > 300 ? value[..300] : value; }
    /// <summary>
    /// ł is mapped by hand because it has no decomposition. FormD splits the other accents into
    /// marks, which are dropped, so "Zażółć" becomes "zazolc". Whitespace collapses but is not
    /// trimmed.
    /// </summary>
    public static string Searchable(string text) { var normalized = (text ?? "").ToLowerInvariant().Replace('ł', 'l').Normalize(System.Text.NormalizationForm.FormD); var chars = new System.Text.StringBuilder(normalized.Length); foreach (var c in normalized) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) chars.Append(c); return WhitespaceRegex().Replace(chars.ToString(), " "); }
    public static IReadOnlyList<string> Addresses(string text) => string.IsNullOrWhiteSpace(text) ? [] : EmailPattern().Matches(text).Select(m => m.Value.ToLowerInvariant()).Distinct().ToList();
    /// <summary>
    /// Keeps at most 20 distinct trimmed matches.
    /// </summary>
    public static IReadOnlyList<string> NumberCandidates(string subject) => string.IsNullOrWhiteSpace(subject) ? [] : NumberPattern().Matches(subject).Select(m => m.Value.Trim()).Distinct().Take(20).ToList();
    /// <summary>
    /// Splits on commas and semicolons. The first part that fails to parse or lacks "@" throws.
    /// Empty input gives an empty list.
    /// </summary>
    public static InternetAddressList ParseList(string text) { var list = new InternetAddressList(); foreach (var part in (text ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) { if (MailboxAddress.TryParse(part, out var address) && address.Address.Contains('@')) list.Add(address); else throw new DomainException("mail_address_invalid", part); } return list; }

    /// <summary>
    /// Break-like tags become newlines before all tags are removed, and entities are decoded last.
    /// </summary>
    public static string FromHtml(string html) => System.Net.WebUtility.HtmlDecode(Tags().Replace(BreakTags().Replace(html, "\n"), "")).Trim();
    /// <summary>
    /// Encoding runs before &lt;br&gt; insertion, so the inserted tags stay unescaped.
    /// </summary>
    public static string ToHtml(string text) => "<html><body style=\"font-family:sans-serif\">" + System.Net.WebUtility.HtmlEncode(text).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "<br>", StringComparison.Ordinal) + "</body></html>";

    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRegex();
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")] private static partial Regex EmailPattern();
    /// <summary>
    /// Alternatives cover letter-prefixed numbers with slash, dash or space segments and bare forms
    /// such as "123/2024".
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z]{1,6}/[\p{L}0-9_\-]{1,16}/[0-9]{4}/[0-9]+\b|\b[A-Za-z]{1,6}(?:[ /\-]?[0-9]+){1,3}[/\-][0-9]{2,6}\b|\b[A-Za-z]{1,6}/[0-9]{4}/[0-9]+\b|\b[0-9]{3,6}/[0-9]{4}\b")]
    private static partial Regex NumberPattern();
    [GeneratedRegex(@"<(br|/p|/div|/tr|/li)[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakTags();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();
}
