/*
 * Holds the catalog's three permission keys as constants and, in All, one PermissionDefinition per
 * key.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Catalog.Contracts;

public static class CatalogPermissions
{
    public const string ViewProducts = "catalog.products.view";
    public const string ManageProducts = "catalog.products.manage";
    public const string ManageCategories = "catalog.categories.manage";

    /// <summary>
    /// Each entry's second value is its key after "Permission.", and all three share
    /// "Menu.Catalog".
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(ViewProducts, "Permission.catalog.products.view", "Menu.Catalog"),
        new(ManageProducts, "Permission.catalog.products.manage", "Menu.Catalog"),
        new(ManageCategories, "Permission.catalog.categories.manage", "Menu.Catalog"),
    ];
}
