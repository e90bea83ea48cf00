/*
 * Queries an external product catalog for categories, search pages and product details, with most
 * calls taking a language.
 */
namespace PrileNix.Catalog.Contracts;

public interface IExternalCatalog
{
    Task<IReadOnlyList<ExternalCategory>> CategoriesAsync(string language, CancellationToken cancellationToken = default);

    Task<ExternalProductPage> SearchAsync(ExternalProductQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// May return null when no product has the id.
    /// </summary>
    Task<ExternalProductDetail?> GetAsync(Guid id, string language, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch lookup keyed by id, giving ExternalProduct values rather than full details.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, ExternalProduct>> GetManyAsync(
        IEnumerable<Guid> ids, string language, CancellationToken cancellationToken = default);
}
