/*
 * Creates products and supplies what creation needs: a next code and the leaf categories.
 */
namespace PrileNix.Catalog.Contracts;

public interface IProductFactory
{
    Task<Guid> CreateAsync(SaveProductRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// prefix may be null.
    /// </summary>
    Task<string> NextCodeAsync(string? prefix, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CategoryLeaf>> GetLeafCategoriesAsync(CancellationToken cancellationToken = default);
}
