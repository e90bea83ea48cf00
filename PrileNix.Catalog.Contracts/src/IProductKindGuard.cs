/*
 * Guards a product's switch to service kind; since it returns no value, a refusal can only show as
 * a failed task.
 */
namespace PrileNix.Catalog.Contracts;

public interface IProductKindGuard
{
    Task EnsureCanBecomeServiceAsync(Guid productId, string productCode, CancellationToken cancellationToken = default);
}
