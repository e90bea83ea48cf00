using PrileNix.Contracts.Client;
using PrileNix.Contracts.Help;

namespace PrileNix.Client.Services;

/// <summary>
/// The screens' way to the documentation window, and the window's way to the catalogue.
/// <para>
/// This service is two things: a channel the window listens on, and a cache of the
/// catalogue it reads from.
/// </para>
/// </summary>
public sealed class HelpService(ApiClient api, ICultureService culture) : IHelp
{
    /// <summary>
    /// The table of contents and its language are cached together. The table is reused only while
    /// the language still matches.
    /// </summary>
    private HelpTocDto? _toc;
    private string? _language;

    /// <summary>Raised on <see cref="Open"/>.</summary>
    public event Action<string?>? OpenRequested;

    public void Open(string? key = null) => OpenRequested?.Invoke(key);

    /// <summary>
    /// Fetched once per language, then answered from memory. Re-fetched when the culture
    /// changes: the same key is a different page in another language.
    /// </summary>
    public async Task<HelpTocDto> TocAsync()
    {
        string language = culture.Current.TwoLetterISOLanguageName;
        if (_toc is not null && _language == language)
        {
            return _toc;
        }

        // Two calls that overlap both fetch, and the one that finishes last stays cached.
        HelpTocDto toc = await api.GetAsync<HelpTocDto>("api/help");
        _toc = toc;
        _language = language;
        return toc;
    }

    /// <summary>
    /// The key is escaped so that a slash or "?" inside it stays part of one path segment.
    /// </summary>
    public Task<HelpChapterDto> ChapterAsync(string key) =>
        api.GetAsync<HelpChapterDto>("api/help/chapters/" + Uri.EscapeDataString(key));

    /// <summary>Not cached — what someone is looking for right now is not what the last query was.</summary>
    public Task<List<HelpSearchHitDto>> SearchAsync(string query) =>
        api.GetAsync<List<HelpSearchHitDto>>("api/help/search?q=" + Uri.EscapeDataString(query));

    /// <summary>
    /// The chapter whose route patterns fit a relative path best — a literal segment beats
    /// a parameter, and a catchall counts only what came before it.
    /// </summary>
    public static string? ForPath(IEnumerable<HelpChapterSummaryDto> chapters, string relativePath)
    {
        string[] segments = Segments(relativePath);
        string? best = null;
        // Any matching route scores at least 0, which beats -1. Ties keep the first route found,
        // and the result is null when nothing matches.
        int bestScore = -1;
        foreach (HelpChapterSummaryDto chapter in chapters)
            foreach (string route in chapter.Routes)
            {
                int score = Score(route, segments);
                if (score > bestScore)
                {
                    best = chapter.Key;
                    bestScore = score;
                }
            }
        return best;
    }

    private static int Score(string route, string[] segments)
    {
        string trimmed = route.Trim('/');
        // An empty route, or a bare "/", matches only an empty path and scores 1.
        string[] pattern = trimmed.Length == 0 ? [] : trimmed.Split('/');
        int score = 0;
        for (int i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] == "*")
            {
                return score; // a catchall matches whatever follows
            }
            if (i >= segments.Length)
            {
                return -1;
            }
            if (pattern[i].StartsWith('{'))
            {
                score++; // a parameter matches any segment, and counts least
            }
            else if (string.Equals(pattern[i], segments[i], StringComparison.OrdinalIgnoreCase))
            {
                score += 3;
            }
            else
            {
                return -1;
            }
        }
        // A route of another length than the path does not match.
        if (pattern.Length != segments.Length)
        {
            return -1;
        }
        return score + 1; // exact
    }

    /// <summary>
    /// A relative path, however it was written. Navigation hands these over as "/docs",
    /// "docs", "/docs/" and "/docs/getting-started?x=1#top", and none of that is a different screen.
    /// </summary>
    private static string[] Segments(string relativePath)
    {
        // For example, "/docs/getting-started?x=1#top" becomes ["docs", "getting-started"].
        string path = relativePath.Split(['?', '#'])[0].Trim('/');
        return path.Length == 0 ? [] : path.Split('/');
    }
}
