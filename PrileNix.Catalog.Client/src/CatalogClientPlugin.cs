using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Client.Picker;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;

namespace PrileNix.Catalog.Client;

/// <summary>Client plugin: the catalog menu, the form validators and the product picker other modules open.</summary>
public sealed class CatalogClientPlugin : IClientPlugin
{
    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where CatalogPermissions lives.
        services.AddLocalizationResources(typeof(CatalogPermissions).Assembly);
        services.AddSingleton<IValidator<SaveProductRequest>, SaveProductRequestValidator>();
        services.AddSingleton<IValidator<SaveCategoryRequest>, SaveCategoryRequestValidator>();
        services.AddMenuItem(new MenuItemDefinition(Extensibility.CatalogMenuGroup, "Catalog.Products", "catalog/products", 10, CatalogPermissions.ViewProducts, null));
        services.AddMenuItem(new MenuItemDefinition(Extensibility.CatalogMenuGroup, "Catalog.Categories", "catalog/categories", 20, CatalogPermissions.ViewProducts, null));
        // One picker per user session: the host dialog listens on the very instance that callers
        // reach through IProductPicker.
        services.AddScoped<ProductPicker>();
        services.AddScoped<IProductPicker>(sp => sp.GetRequiredService<ProductPicker>());
        services.AddSlotComponent<ProductPickerHost>(Extensibility.LayoutHostSlot, 10, CatalogPermissions.ViewProducts);
    }
}
