/*
 * Answers a quick-search request by resolving each allowed provider type from the container per
 * call and running the providers one after another, not in parallel, so groups appear in provider
 * priority order. Cancellation is not caught and ends the whole search.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Search;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Search;

/// <summary>
/// The quick search: every registered <see cref="ISearchProvider"/> the user may see is asked in
/// priority order, and each answers as one group. A provider that fails marks its group
/// <c>Failed</c> instead of failing the whole search.
/// </summary>
public sealed class SearchService(
    IServiceProvider services,
    IEnumerable<SearchProviderRegistration> providers,
    ILogger<SearchService> logger,
    PluginAvailability? availability = null)
{
    public async Task<SearchResponse> SearchAsync(string text, int limit, IReadOnlySet<string> permissions,
        CancellationToken cancellationToken)
    {
        // A null text is treated as empty, and empty text returns no groups without asking any
        // provider.
        var query = new SearchQuery(text ?? "", limit) { Permissions = permissions };
        var groups = new List<SearchGroupDto>();
        if (query.Text.Length == 0)
            return new SearchResponse(query.Text, groups);

        // When no PluginAvailability is supplied, the availability filter admits every provider.
        foreach (var provider in providers.OrderBy(p => p.Priority)
                     .Where(p => p.Permission is null || permissions.Contains(p.Permission))
                     .Where(p => availability?.IsTypeAvailable(p.ProviderType) ?? true))
        {
            try
            {
                var search = (ISearchProvider)services.GetRequiredService(provider.ProviderType);
                var hits = await search.SearchAsync(query, cancellationToken);
                // A provider with no hits adds no group; hits are also clipped to the limit here,
                // so 8 hits with limit 5 yield 5.
                if (hits.Count > 0)
                    groups.Add(new SearchGroupDto(provider.Key, provider.TitleKey,
                        hits.Take(limit).Select(h => new SearchHitDto(h.Title, h.Subtitle ?? "", h.Link)).ToList()));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "The search provider {Provider} failed", provider.Key);
                groups.Add(new SearchGroupDto(provider.Key, provider.TitleKey, [], Failed: true));
            }
        }
        return new SearchResponse(query.Text, groups);
    }
}
