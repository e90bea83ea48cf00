/*
 * Reads catalog products as ProductSnapshot values by id batch, code, barcode, category or name
 * text.
 */
namespace PrileNix.Catalog.Contracts;

public interface IProductCatalog
{
    Task<IReadOnlyDictionary<Guid, ProductSnapshot>> GetAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// For each product id, gives a string-to-string map of custom fields.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>> GetCustomFieldsAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// May return null when no product has the code.
    /// </summary>
    Task<ProductSnapshot?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Barcode lookup gives a BarcodeMatch rather than a snapshot, or null.
    /// </summary>
    Task<BarcodeMatch?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives product ids, not snapshots, for the given categories.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetProductIdsInCategoriesAsync(IEnumerable<Guid> categoryIds, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductSnapshot>> SearchByNameAsync(string text, int limit, CancellationToken cancellationToken = default);
}
