/*
 * Catalog import contract: a check whether the catalog is empty, and a category id by parent and
 * name.
 */
namespace PrileNix.Catalog.Contracts;

public interface ICatalogImport
{
    Task<bool> IsEmptyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// parentId may be null.
    /// </summary>
    Task<Guid> EnsureCategoryAsync(Guid? parentId, string name, CancellationToken cancellationToken = default);
}
