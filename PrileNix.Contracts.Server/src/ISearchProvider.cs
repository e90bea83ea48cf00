namespace PrileNix.Contracts.Server;

/// <summary>Полнотекстовый поиск. Вид документа ищет по полям <see cref="FullTextSearch.ExtractWordsOf"/>.
/// Свои поставщики регистрируются коллекцией — честный отсчёт лишь из них; в состав карты входят и сами документы.</summary>
public interface ISearchProvider
{
    /// <summary>
    /// Several providers may be registered; each answers the same query with its own hits.
    /// </summary>
    Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken);
}
