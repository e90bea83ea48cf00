/*
 * Adapts help-catalog search to the shared search interface. Pages matching the query text, the
 * current UI language and the caller's permissions become hits, capped at the query limit.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Help;

/// <summary>Contributes matching help pages to search results.</summary>
public sealed class HelpSearchProvider : ISearchProvider
{
    private readonly HelpCatalog _help;
    private readonly IStringLocalizer _localizer;
    public HelpSearchProvider(HelpCatalog help, IStringLocalizer localizer) { _help = help; _localizer = localizer; }

    public Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var pages = _help.Search(query.Text, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, query.Permissions);
        IReadOnlyList<SearchHit> hits = pages.Take(query.Limit)
            .Select(h => new SearchHit(h.Title, $"{_localizer[h.AreaKey]} – {h.Snippet}", "help/" + h.Link))
            .ToList();
        return Task.FromResult(hits);
    }
}
