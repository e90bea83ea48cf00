/*
 * Maps each requested product id to category ids, each paired with an integer.
 */
namespace PrileNix.Catalog.Contracts;

public interface ICategoryAncestry
{
    Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<Guid, int>>> GetAsync(
        IEnumerable<Guid> productIds, CancellationToken cancellationToken = default);
}
