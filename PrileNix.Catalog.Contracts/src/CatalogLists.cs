using PrileNix.Contracts.Lists;

namespace PrileNix.Catalog.Contracts;

public static class CatalogLists
{
    /// <summary>
    /// Products in the category or any of its subcategories: the product list column
    /// CategoryPaths holds each category path as "/&lt;id:N&gt;/…/", ancestors included.
    /// </summary>
    public static ListFilter InCategory(Guid categoryId) => new()
    {
        Path = "CategoryPaths",
        Operator = "contains",
        Value = "/" + categoryId.ToString("N") + "/"
    };
}
