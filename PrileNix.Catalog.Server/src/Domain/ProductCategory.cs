/*
 * Records that one product belongs to one category; the public constructor sets both ids and
 * nothing else changes them afterwards.
 */
namespace PrileNix.Catalog.Server.Domain;

/// <summary>Many-to-many product↔category link (composite PK).</summary>
public sealed class ProductCategory
{
    private ProductCategory()
    {
    }

    public ProductCategory(Guid productId, Guid categoryId)
    {
        ProductId = productId;
        CategoryId = categoryId;
    }

    public Guid ProductId { get; private set; }

    public Guid CategoryId { get; private set; }
}
