/*
 * Converts a small Markdown subset into HTML in one pass over the lines. Along the way it builds a
 * plain-text copy of the content and collects the help-page targets and image files that the
 * content references. Render decides whether each line is blank, fenced code, a heading, a rule, a
 * quote, a table, a list item or paragraph text. Its local functions share the pending paragraph
 * and the open-list state. Inline markup goes through RenderInline, which HTML-encodes the text
 * around code spans, images and links before it adds bold and italic. Slug and StripInline reuse
 * the same inline pattern to build heading ids and plain text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PrileNix.Infrastructure.Help;

public static partial class HelpMarkdown
{
    /// <summary>
    /// Prefix of every image URL that is emitted; the escaped source file name is appended to it.
    /// </summary>
    public const string ImagePath = "api/help/images/";

    /// <summary>
    /// Each block handler first flushes any pending paragraph and closes an open list, so a block
    /// never lands inside a p or list element. Handlers that read several lines advance i
    /// themselves, and some step back by one so that the loop's own increment lands on the next
    /// unread line.
    /// </summary>
    public static Rendered Render(string markdown)
    {
        var html = new StringBuilder();
        var text = new StringBuilder();
        var links = new List<string>();
        var images = new List<string>();
        // Normalising CRLF first keeps stray carriage returns out of the untrimmed code lines that
        // are copied into the text output.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var paragraph = new List<string>();
        // Holds "ul" or "ol" while a list is open and null otherwise; CloseList uses it as the
        // name of the closing tag.
        string? list = null;

        // Besides returning HTML, every inline fragment appends its stripped text plus a space to
        // text and records any links and images.
        void Inline(string value) => html.Append(RenderInline(value, links, images, text));
        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            html.Append("<p>");
            Inline(string.Join(' ', paragraph));
            html.Append("</p>\n");
            text.Append('\n');
            paragraph.Clear();
        }
        void CloseList()
        {
            if (list is not null)
            {
                html.Append("</").Append(list).Append(">\n");
                list = null;
            }
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                CloseList();
                continue;
            }

            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();
                CloseList();
                html.Append("<pre><code>");
                // Skips the opening fence. The loop stops on the closing fence, which the continue
                // then steps past; an unclosed fence runs to the end of the input.
                i++;
                for (; i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal); i++)
                {
                    html.Append(Encode(lines[i].TrimEnd())).Append('\n');
                    text.Append(lines[i]).Append('\n');
                }
                html.Append("</code></pre>\n");
                continue;
            }

            var heading = HeadingRegex().Match(trimmed);
            if (heading.Success)
            {
                FlushParagraph();
                CloseList();
                // One '#' maps to h2 and two also give h2, while three and four give h3 and h4, so
                // h1 is never emitted.
                var level = Math.Clamp(heading.Groups[1].Length + (heading.Groups[1].Length == 1 ? 1 : 0), 2, 4);
                var title = heading.Groups[2].Value.Trim();
                // Slug yields only letters, digits and hyphens, so the id can be inserted without
                // encoding.
                html.Append(CultureInfo.InvariantCulture, $"<h{level} id=\"{Slug(title)}\">");
                Inline(title);
                html.Append(CultureInfo.InvariantCulture, $"</h{level}>\n");
                text.Append('\n');
                continue;
            }

            if (trimmed is "---" or "***")
            {
                FlushParagraph();
                CloseList();
                html.Append("<hr />\n");
                continue;
            }

            if (trimmed.StartsWith('>'))
            {
                FlushParagraph();
                CloseList();
                var quote = new List<string>();
                // Consecutive '>' lines merge into one note. i ends one past the last quote line,
                // which is why it is decremented afterwards.
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                    quote.Add(lines[i++].TrimStart()[1..].Trim());
                i--;
                html.Append("<div class=\"app-help-note\">");
                Inline(string.Join(' ', quote));
                html.Append("</div>\n");
                text.Append('\n');
                continue;
            }

            // A table needs a pipe-led header row followed directly by a separator row such as "|
            // --- | :---: |". Without that, a pipe line becomes paragraph text.
            if (trimmed.StartsWith('|') && i + 1 < lines.Length && TableRuleRegex().IsMatch(lines[i + 1].Trim()))
            {
                FlushParagraph();
                CloseList();
                html.Append("<table class=\"app-help-table\"><thead><tr>");
                foreach (var cell in Cells(trimmed))
                {
                    html.Append("<th>");
                    Inline(cell);
                    html.Append("</th>");
                }
                html.Append("</tr></thead><tbody>\n");
                // Skips the header and separator rows; body rows continue while lines start with
                // '|'.
                i += 2;
                for (; i < lines.Length && lines[i].TrimStart().StartsWith('|'); i++)
                {
                    html.Append("<tr>");
                    foreach (var cell in Cells(lines[i].Trim()))
                    {
                        html.Append("<td>");
                        Inline(cell);
                        html.Append("</td>");
                    }
                    html.Append("</tr>\n");
                    text.Append('\n');
                }
                i--;
                html.Append("</tbody></table>\n");
                continue;
            }

            var bullet = BulletRegex().Match(trimmed);
            var number = NumberRegex().Match(trimmed);
            if (bullet.Success || number.Success)
            {
                FlushParagraph();
                // Switching between bullet and numbered items closes the current list and opens
                // the other kind.
                var next = bullet.Success ? "ul" : "ol";
                if (list != next)
                {
                    CloseList();
                    html.Append('<').Append(next).Append(">\n");
                    list = next;
                }
                var item = (bullet.Success ? bullet : number).Groups[1].Value;
                // Following lines indented by at least two spaces, unless they are blank or list
                // items themselves, are folded into this item and joined with single spaces.
                while (i + 1 < lines.Length && lines[i + 1].StartsWith("  ", StringComparison.Ordinal)
                    && lines[i + 1].Trim().Length > 0 && !BulletRegex().IsMatch(lines[i + 1].TrimStart()) && !NumberRegex().IsMatch(lines[i + 1].TrimStart()))
                    item += " " + lines[++i].Trim();
                html.Append("<li>");
                Inline(item);
                html.Append("</li>\n");
                text.Append('\n');
                continue;
            }

            if (list is not null && line.StartsWith("  ", StringComparison.Ordinal))
            {
                html.Append("<li class=\"app-help-continued\">");
                Inline(trimmed);
                html.Append("</li>\n");
                continue;
            }

            // Any other text line ends an open list and joins the pending paragraph, whose lines
            // are joined with spaces when it is flushed.
            CloseList();
            paragraph.Add(trimmed);
        }
        FlushParagraph();
        CloseList();
        return new Rendered(html.ToString(), text.ToString(), links, images);
    }

    /// <summary>
    /// Lower-cases the stripped title and turns each run of other characters into one hyphen, then
    /// trims hyphens at the ends. For example, "Getting **Started** (2)" becomes
    /// "getting-started-2-" and finally "getting-started-2".
    /// </summary>
    public static string Slug(string title)
    {
        var value = new StringBuilder();
        foreach (var c in StripInline(title).ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) value.Append(c);
            else if (value.Length > 0 && value[^1] != '-') value.Append('-');
        return value.ToString().Trim('-');
    }

    /// <summary>
    /// Walks the inline matches from left to right and passes the text between them through
    /// Emphasis, so bold and italic never apply inside code spans. Link labels get their own
    /// Emphasis.
    /// </summary>
    private static string RenderInline(string value, List<string> links, List<string> images, StringBuilder text)
    {
        text.Append(StripInline(value)).Append(' ');
        var output = new StringBuilder();
        var start = 0;
        foreach (Match match in InlineRegex().Matches(value))
        {
            output.Append(Emphasis(value[start..match.Index]));
            start = match.Index + match.Length;
            if (match.Groups["code"].Success)
                output.Append("<code>").Append(Encode(match.Groups["code"].Value)).Append("</code>");
            else if (match.Groups["image"].Success)
            {
                var source = match.Groups["src"].Value.Trim();
                // An "img/" prefix is dropped. For example, "img/a b.png" is recorded as "a b.png"
                // and served from ImagePath + "a%20b.png".
                var file = source.StartsWith("img/", StringComparison.Ordinal) ? source[4..] : source;
                images.Add(file);
                var authorized = ImagePath + Uri.EscapeDataString(file);
                output.Append(CultureInfo.InvariantCulture, $"<a href=\"{authorized}\" target=\"_blank\" rel=\"noopener\"><img class=\"app-help-image\" src=\"{authorized}\" alt=\"{Encode(match.Groups["alt"].Value)}\" loading=\"lazy\" /></a>");
            }
            else
            {
                var href = match.Groups["href"].Value.Trim();
                var label = Emphasis(match.Groups["label"].Value);
                if (href.StartsWith("help:", StringComparison.Ordinal))
                {
                    var link = href["help:".Length..];
                    links.Add(link);
                    output.Append(CultureInfo.InvariantCulture, $"<a href=\"help/{Encode(link)}\" data-help=\"{Encode(link)}\">{label}</a>");
                }
                else if (href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    output.Append(CultureInfo.InvariantCulture, $"<a href=\"{Encode(href)}\" target=\"_blank\" rel=\"noopener noreferrer\">{label}</a>");
                }
                else if (href.StartsWith('/'))
                {
                    // Dropping the leading slash leaves a path that is relative to the document
                    // base.
                    output.Append(CultureInfo.InvariantCulture, $"<a href=\"{Encode(href[1..])}\">{label}</a>");
                }
                else
                {
                    output.Append(label);
                }
            }
        }
        output.Append(Emphasis(value[start..]));
        return output.ToString();
    }

    /// <summary>
    /// Encoding happens before the tags are added, so only the inserted strong and em tags are live
    /// HTML. Bold runs first so that "**x**" is not read as italics.
    /// </summary>
    private static string Emphasis(string value)
    {
        var encoded = Encode(value);
        encoded = BoldRegex().Replace(encoded, "<strong>$1</strong>");
        return ItalicRegex().Replace(encoded, "<em>$1</em>");
    }

    /// <summary>
    /// Replaces code spans with their content, images with their alt text and links with their
    /// label, then removes every asterisk.
    /// </summary>
    public static string StripInline(string value) => InlineRegex()
        .Replace(value, m => m.Groups["code"].Success ? m.Groups["code"].Value : m.Groups["image"].Success ? m.Groups["alt"].Value : m.Groups["label"].Value)
        .Replace("**", "", StringComparison.Ordinal).Replace("*", "", StringComparison.Ordinal);

    /// <summary>
    /// '&amp;' is replaced first so the entities added afterwards are not encoded twice.
    /// </summary>
    private static string Encode(string value) => value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);
    /// <summary>
    /// Outer pipes are trimmed first, so "| a | b |" yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> Cells(string row) => row.Trim().Trim('|').Split('|').Select(c => c.Trim());
    [GeneratedRegex(@"^(#{1,4})\s+(.+)$")] private static partial Regex HeadingRegex();
    [GeneratedRegex(@"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?$")] private static partial Regex TableRuleRegex();
    [GeneratedRegex(@"^[-*]\s+(.+)$")] private static partial Regex BulletRegex();
    [GeneratedRegex(@"^\d+[.)]\s+(.+)$")] private static partial Regex NumberRegex();
    [GeneratedRegex(@"`(?<code>[^`]+)`|(?<image>!\[(?<alt>[^\]]*)\]\((?<src>[^)\s]+)\))|\[(?<label>[^\]]+)\]\((?<href>[^)\s]+)\)")] private static partial Regex InlineRegex();
    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex BoldRegex();
    /// <summary>
    /// An asterisk next to a word character or another asterisk, or one with whitespace just inside
    /// it, does not start or end italics, so "2*3*4" stays literal.
    /// </summary>
    [GeneratedRegex(@"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])")] private static partial Regex ItalicRegex();
    public sealed record Rendered(string Html, string Text, IReadOnlyList<string> Links, IReadOnlyList<string> Images);
}
