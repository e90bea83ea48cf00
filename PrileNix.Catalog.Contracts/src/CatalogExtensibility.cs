namespace PrileNix.Catalog.Contracts;

/// <summary>
/// Katalogyň slot atlary.
/// </summary>
public static class CatalogExtensibility
{
    /// <summary>Önüm kartoçkasynyň slot-y.</summary>
    public const string ProductCardSlot = "catalog.product.card";

    /// <summary>Önümiň bahalaryny üýtgetmegiň slot-y.</summary>
    public const string ProductEditPricesSlot = "catalog.product.edit.prices";

    /// <summary>
    /// Unlike the two slot names above, it has no "catalog." prefix.
    /// </summary>
    public const string PricesSection = "prices";
}
