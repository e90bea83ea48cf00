/*
 * Supplies the category list as CategoryDto items, and the call can be cancelled.
 */
namespace PrileNix.Catalog.Contracts;

public interface ICategoryTree
{
    Task<IReadOnlyList<CategoryDto>> GetAsync(CancellationToken cancellationToken = default);
}
