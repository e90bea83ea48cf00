namespace PrileNix.Contracts.Help;

/// <summary>One match from the help search index — the page it belongs to, reduced to what a search
/// result needs: a title, a little context (the matching sentence), and where to land.</summary>
public sealed record HelpSearchHitDto(string Key, string Title, string? AreaKey, string Snippet)
{
    /// <summary>A heading on the page to land under — set when the match is a section rather than the
    /// page itself.</summary>
    public string? Anchor { get; init; }

    /// <summary>The key a portal's help route lands on: the page key, with <c>#anchor</c> appended when
    /// the hit is a section.</summary>
    public string Link => Anchor is null ? Key : $"{Key}#{Anchor}";
}
