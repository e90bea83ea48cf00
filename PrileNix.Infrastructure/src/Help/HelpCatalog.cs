using System.Globalization;
using System.Text;
using PrileNix.Contracts.Help;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Help;

/// <summary>
/// The help, read from assemblies' embedded instructions. Each part of the
/// product packs its own chapters with it; this one holds them all in one copy
/// for the duration of the host's life: the instructions are read once, tested
/// for problems once, and every question afterwards is answered from what is in
/// the memory.
/// <para>
/// The chapters are found in the contracts of the parts (<see cref="HelpResources"/>):
/// this assembly is the host of them all, but it may not demand any reference
/// to them - they would reference this assembly back, which C# does not allow.
/// </para>
/// </summary>
public sealed class HelpCatalog
{
    private const string Prefix = "help/";    // where they stand in each assembly's resources
    private const string ImageFolder = "img/";

    // by language and chapter's key. A chapter missing in the language asked for
    // is taken from the Polish chapters instead.
    private readonly Dictionary<string, Dictionary<string, Chapter>> _chapters = new(StringComparer.Ordinal);
    /// <summary>
    /// Screenshot names ignore case, so two names that differ only in case count as the same name.
    /// </summary>
    private readonly Dictionary<string, (HelpResources Source, string Resource)> _images = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _problems = [];

    /// <param name="sources">
    /// An assembly may offer her chapters more than once - the parts are
    /// registered in the contracts of the server and of the client, and in
    /// both they show the same assembly. Each one counts once.
    /// </param>
    public HelpCatalog(IEnumerable<HelpResources> sources)
    {
        foreach (var source in sources.DistinctBy(source => source.Assembly))
        {
        foreach (var resource in source.Assembly.GetManifestResourceNames())
        {
            // Resource names may carry backslashes, so they are compared with slashes.
            var path = resource.Replace('\\', '/');
            if (!path.StartsWith(Prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var rest = path[Prefix.Length..];
            if (rest.StartsWith(ImageFolder, StringComparison.Ordinal))
            {
                // The key is the rest of the path after "img/" and may hold subfolders. On a clash
                // the first one found is kept.
                if (!_images.TryAdd(rest[ImageFolder.Length..], (source, resource)))
                {
                    // Two screenshots with the same name: only one of them can be shown.
                    _problems.Add($"The screenshot '{rest}' of {source.Assembly.GetName().Name} has the name of another one.");
                }

                continue;
            }

            var parts = rest.Split('/');
            // Only "help/<language>/<key>.md" is a chapter. Deeper paths and other files are
            // skipped without a report.
            if (parts.Length != 2 || !parts[1].EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var stream = source.Assembly.GetManifestResourceStream(resource);
            using var reader = new StreamReader(stream!, Encoding.UTF8);
            var language = parts[0];
            // Cuts off the three characters of ".md", whatever their case.
            var key = parts[1][..^3];
            var chapter = Parse(key, language, reader.ReadToEnd(), source.Assembly.GetName().Name ?? "");
            if (!_chapters.TryGetValue(language, out var chapters))
            {
                chapters = _chapters[language] = new Dictionary<string, Chapter>(StringComparer.Ordinal);
            }

            // The first assembly in the order of the sources keeps the key, and later ones are
            // only reported.
            if (!chapters.TryAdd(key, chapter))
            {
                _problems.Add($"The chapter '{key}' ({language}) exists in more than one assembly.");
            }
        }
        }
    }

    /// <summary>
    /// What is wrong with her instructions: chapters without a title, left over
    /// links, screenshots that are missing. Tested at the start, so that a
    /// mistake shows itself between the developer and the code, not between
    /// help and anyone.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        // A copy, so that calling this again does not add the link problems to the stored list
        // twice.
        var problems = new List<string>(_problems);
        foreach (var (language, chapters) in _chapters)
        {
            foreach (var chapter in chapters.Values)
            {
                problems.AddRange(chapter.Problems.Select(problem => $"{language}/{chapter.Key}: {problem}"));
                foreach (var link in chapter.Rendered.Links)
                {
                    var (target, anchor) = SplitAnchor(link);
                    // A link is followed the way a reader follows it: in the chapter's language,
                    // falling back to Polish. The anchor is then checked in whichever chapter was
                    // found.
                    var found = Find(target, language);
                    if (found is null)
                    {
                        problems.Add($"{language}/{chapter.Key}: the link to '{target}' leads to no chapter.");
                    }
                    else if (anchor is not null && !found.Anchors.Contains(anchor))
                    {
                        problems.Add($"{language}/{chapter.Key}: the chapter '{target}' has no heading '#{anchor}'.");
                    }
                }

                problems.AddRange(chapter.Rendered.Images.Where(image => !_images.ContainsKey(image))
                    .Select(image => $"{language}/{chapter.Key}: the screenshot '{image}' is missing."));
            }
        }

        return problems;
    }

    /// <summary>The list of open parts in the language: the menu.</summary>
    public IReadOnlyList<HelpChapterSummaryDto> All(string language)
        => Chapters(language).Select(Summary).ToList();

    /// <inheritdoc cref="IHelpCatalog.Toc"/>
    public HelpTocDto Toc(string language, IReadOnlySet<string> permissions)
        => new(Language(language),
            Chapters(language, permissions).Select(Summary).ToList());

    /// <inheritdoc cref="IHelpCatalog.Get"/>
    public HelpChapterDto? Get(string key, string language, IReadOnlySet<string> permissions)
    {
        // The language is checked here, because Find takes whatever language it is given.
        var chapter = Find(key, Language(language));
        return chapter is null || !Allowed(chapter, permissions)
            ? null
            : new HelpChapterDto(chapter.Key, chapter.Title, chapter.Area, chapter.Language, chapter.Rendered.Html);
    }

    /// <inheritdoc cref="IHelpCatalog.Search"/>
    public IReadOnlyList<HelpSearchHitDto> Search(string query, string language, IReadOnlySet<string> permissions)
    {
        // Words shorter than two characters are dropped, and repeated words count once. A query
        // left with no words finds nothing rather than everything.
        string[] words = [.. Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(word => word.Length >= 2).Distinct()];
        if (words.Length == 0)
        {
            return [];
        }

        // Ties are broken by the chapter's order. At most 30 hits are returned.
        return [.. Chapters(language, permissions).Select(chapter => (Chapter: chapter, Score: Score(chapter, words)))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Chapter.Order).Take(30)
            .Select(x => new HelpSearchHitDto(x.Chapter.Key, x.Chapter.Title, x.Chapter.Area, Snippet(x.Chapter, words)) { Anchor = Anchor(x.Chapter, words) })];
    }

    /// <inheritdoc cref="IHelpCatalog.Image"/>
    public (Stream Data, string ContentType)? Image(string name)
        => _images.TryGetValue(name, out var location) && location.Source.Assembly.GetManifestResourceStream(location.Resource) is { } stream
            ? (stream, name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg")
            : null;

    /// <summary>
    /// The language comes from the user and is not trusted: anything that is
    /// not one of the supported languages is read as Polish.
    /// </summary>
    private static string Language(string language)
        => SupportedCultures.All.Contains(language) ? language : "pl";

    /// <summary>
    /// What the user shows are her own, otherwise the chapter of the home
    /// language takes her place under her own key: the help is there in full,
    /// in the language the user speaks.
    /// </summary>
    private IEnumerable<Chapter> Chapters(string language, IReadOnlySet<string>? permissions = null)
    {
        var shown = new Dictionary<string, Chapter>(StringComparer.Ordinal);
        // Polish goes in first, so a chapter in the asked language overwrites the Polish one under
        // the same key. Distinct keeps Polish from being read twice.
        foreach (var key in new[] { "pl", Language(language) }.Distinct())
        {
            if (_chapters.TryGetValue(key, out var chapters))
            {
                foreach (var (k, v) in chapters)
                {
                    shown[k] = v;
                }
            }
        }

        // Titles are sorted by Polish rules and with case.
        return shown.Values.Where(chapter => permissions is null || Allowed(chapter, permissions))
            .OrderBy(chapter => chapter.Order).ThenBy(chapter => chapter.Title, StringComparer.Create(CultureInfo.GetCultureInfo("pl"), false));
    }

    private Chapter? Find(string key, string language)
        => _chapters.TryGetValue(language, out var chapters)
            && chapters.TryGetValue(key, out var found)
                ? found
                : _chapters.TryGetValue("pl", out var home) && home.TryGetValue(key, out found)
                    ? found
                    : null;

    private static bool Allowed(Chapter chapter, IReadOnlySet<string> permissions)
        => chapter.Permission is null || permissions.Contains(chapter.Permission);

    private static HelpChapterSummaryDto Summary(Chapter chapter)
        => new(chapter.Key, chapter.Title, chapter.Area, chapter.Order, chapter.Routes);

    // href="page#anchor" is a link to a part of another chapter.
    private static (string Target, string? Anchor) SplitAnchor(string link)
    {
        var index = link.IndexOf('#', StringComparison.Ordinal);
        return index < 0 ? (link, null) : (link[..index], link[(index + 1)..]);
    }

    private static int Score(Chapter chapter, string[] words)
    {
        var score = 0;
        foreach (var word in words)
        {
            // Every word must hit the title, keywords or text, and one miss scores the whole
            // chapter 0. Contains matches parts of words. Example: with "fak" in the title and
            // text and "vat" only in the text, the score is 11 + 1 = 12.
            var hit = (chapter.SearchTitle.Contains(word, StringComparison.Ordinal) ? 10 : 0)
                + (chapter.SearchKeywords.Contains(word, StringComparison.Ordinal) ? 5 : 0)
                + (chapter.SearchText.Contains(word, StringComparison.Ordinal) ? 1 : 0);
            if (hit == 0)
            {
                return 0;
            }

            score += hit;
        }

        return score;
    }

    // Where in the chapter the query is - if not in the title or the keywords:
    // that is what the shelf shows as '#anchor'.
    private static string? Anchor(Chapter chapter, string[] words)
    {
        // If every word is in the title or keywords, the chapter's start is the match and no
        // anchor is given.
        if (words.All(word => chapter.SearchTitle.Contains(word, StringComparison.Ordinal)
            || chapter.SearchKeywords.Contains(word, StringComparison.Ordinal)))
        {
            return null;
        }

        // On equal hits MaxBy keeps the first section in the order of the body.
        var best = chapter.Sections
            .Select(section => (section.Slug, Hits: words.Count(word => section.Text.Contains(word, StringComparison.Ordinal))))
            .MaxBy(section => section.Hits);
        return best.Hits > 0 ? best.Slug : null;
    }

    // The place around the first find: the shelf shows as much of a chapter as she knows to search.
    private static string Snippet(Chapter chapter, string[] words)
    {
        var text = chapter.PlainText;
        var normalized = Normalize(text);
        // When no word is in the text, because the hit came from the title or keywords, the
        // snippet starts at the beginning. The position is taken in the normalized text and
        // applied to the plain text.
        var at = words.Select(word => normalized.IndexOf(word, StringComparison.Ordinal)).Where(index => index >= 0).DefaultIfEmpty(0).Min();
        // Example: a find at 200 in a 500-character text gives characters 140 to 300, with an
        // ellipsis on both ends.
        var start = Math.Max(0, at - 60);
        var length = Math.Min(160, text.Length - start);
        var snippet = text.Substring(start, length).Trim();
        return (start > 0 ? "…" : "") + snippet + (start + length < text.Length ? "…" : "");
    }

    // Letters without the sounds and dots: the queries and the texts are compared as one and the same.
    internal static string Normalize(string value)
    {
        // 'ł' is replaced by hand because FormD does not split it into a letter and a mark, as it
        // does 'ą' or 'ó'. Example: "Łódź, VAT-23" becomes "lodz vat 23".
        string clean = value.Replace('ł', 'l').Replace('Ł', 'l').ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var letters = new StringBuilder(clean.Length);
        foreach (var c in clean)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                letters.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
        }

        // Splitting and joining again turns the runs of spaces left by punctuation into single
        // spaces and trims the ends.
        return string.Join(' ', letters.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static Chapter Parse(string key, string language, string content, string assembly)
    {
        var problems = new List<string>();
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A byte order mark left at the start would keep "---" from being seen as the header.
        var body = content.Replace("\r\n", "\n").TrimStart('\uFEFF');
        var headed = false;
        if (body.StartsWith("---\n", StringComparison.Ordinal))
        {
            // The position points at the newline before the closing "---". Header lines are
            // body[4..end], and end + 4 skips that newline and the three dashes.
            var end = body.IndexOf("\n---", 3, StringComparison.Ordinal);
            if (end > 0)
            {
                foreach (var line in body[Math.Min(4, end)..end].Split('\n'))
                {
                    var colon = line.IndexOf(':', StringComparison.Ordinal);
                    if (colon > 0)
                    {
                        header[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                    }
                }

                body = body[(end + 4)..];
                headed = true;
            }
        }

        if (!headed)
        {
            problems.Add("no header (---) in " + assembly + ".");
        }

        var title = header.GetValueOrDefault("title");
        if (string.IsNullOrWhiteSpace(title))
        {
            problems.Add("no title.");
        }

        var area = header.GetValueOrDefault("area");
        if (string.IsNullOrWhiteSpace(area))
        {
            problems.Add("no area.");
        }

        // A missing or unreadable order becomes 1000, which puts the chapter after those with
        // smaller orders.
        var order = int.TryParse(header.GetValueOrDefault("order"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 1000;
        var routes = List(header.GetValueOrDefault("routes"));
        problems.AddRange(routes.Where(r => !r.StartsWith('/')).Select(r => "the route '" + r + "' does not start with '/'."));
        var keywords = header.GetValueOrDefault("keywords") ?? "";
        // An empty permission counts as none, and the chapter is open to everyone.
        var permission = header.GetValueOrDefault("permission") is { Length: > 0 } p ? p : null;
        var rendered = HelpMarkdown.Render(body);
        // The slugs of all headings: the targets that links with '#anchor' may point to.
        var anchors = body.Split('\n').Select(l => l.TrimStart()).Where(l => l.StartsWith('#'))
            .Select(l => HelpMarkdown.Slug(l.TrimStart('#').Trim())).ToHashSet(StringComparer.Ordinal);
        // The shelf and the search show a text without the marks.
        var plain = string.Join(' ', rendered.Text.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries));
        // A missing title falls back to the key and a missing area to "Help.Title", so the chapter
        // still shows while its problems are reported.
        return new Chapter(key, language, title ?? key, area ?? "Help.Title", order, routes, permission, rendered, anchors, plain,
            Normalize(title ?? key), Normalize(keywords), Normalize(plain), Sections(body), problems);
    }

    // Every heading starts a section, named by the heading's slug; the text
    // before the first heading belongs to none. The search looks for the query
    // in the sections' text.
    private static List<Section> Sections(string body)
    {
        var sections = new List<Section>();
        string? slug = null;
        var part = new StringBuilder();
        // The extra "# " line is a closing heading that flushes the last real section. Its own
        // section is never added, because the loop ends right after it.
        foreach (var line in body.Split('\n').Append("# "))
        {
            if (line.TrimStart().StartsWith('#'))
            {
                // Text before the first heading has no slug yet and is dropped. So is the text
                // under a heading whose slug comes out empty.
                if (slug is { Length: > 0 })
                {
                    sections.Add(new Section(slug, Normalize(HelpMarkdown.Render(part.ToString()).Text)));
                }

                slug = HelpMarkdown.Slug(line.TrimStart().TrimStart('#').Trim());
                part.Clear();
            }

            // The heading line itself goes into its section, so words in a heading are found in
            // that section's text.
            part.Append(line).Append('\n');
        }

        return sections;
    }

    private static IReadOnlyList<string> List(string? value)
        => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private sealed record Section(string Slug, string Text);

    private sealed record Chapter(
        string Key, string Language, string Title, string Area, int Order, IReadOnlyList<string> Routes, string? Permission,
        HelpMarkdown.Rendered Rendered, IReadOnlySet<string> Anchors, string PlainText, string SearchTitle, string SearchKeywords,
        string SearchText, IReadOnlyList<Section> Sections, IReadOnlyList<string> Problems);
}
