/*
 * Gets a decimal tolerance for each requested product, keyed by product id.
 */
namespace PrileNix.Catalog.Contracts;

public interface IShipmentTolerances
{
    Task<IReadOnlyDictionary<Guid, decimal>> GetAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken = default);
}
