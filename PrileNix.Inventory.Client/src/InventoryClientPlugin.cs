/*
 * Registers the inventory client pieces in a service collection: localized texts, two form
 * validators, six menu entries and one dashboard widget. Configure only adds registrations;
 * nothing here runs until the container built from the collection resolves them.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Inventory.Client.Widgets;

namespace PrileNix.Inventory.Client;

/// <summary>Client plugin: the inventory menu, its administration pages, form validators and the stock widget.</summary>
public sealed class InventoryClientPlugin : IClientPlugin
{
    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where InventoryPermissions lives.
        services.AddLocalizationResources(typeof(InventoryPermissions).Assembly);
        // Both validators are singletons, so one instance serves every form that validates these
        // requests and must hold no per-form state.
        services.AddSingleton<IValidator<SaveWarehouseRequest>, SaveWarehouseRequestValidator>();
        services.AddSingleton<IValidator<CreateStockMovementRequest>, CreateStockMovementRequestValidator>();
        // Arguments are menu group, text key, route, sort order, then the permission the entry
        // requires; the inventory group orders its four pages 10, 20, 30 and 40.
        services.AddMenuItem(new MenuItemDefinition(Extensibility.InventoryMenuGroup, "Inventory.Stock", "inventory/stock", 10, InventoryPermissions.ViewStock, null));
        services.AddMenuItem(new MenuItemDefinition(Extensibility.InventoryMenuGroup, "Inventory.Movements", "inventory/movements", 20, InventoryPermissions.ViewMovements, null));
        // Internal documents are shown under the movements-view permission and stocktaking under
        // the stock-view permission.
        services.AddMenuItem(new MenuItemDefinition(Extensibility.InventoryMenuGroup, "Inventory.Internal.Title", "inventory/internal", 30, InventoryPermissions.ViewMovements, null));
        services.AddMenuItem(new MenuItemDefinition(Extensibility.InventoryMenuGroup, "Inventory.Stocktaking.Title", "inventory/stocktakings", 40, InventoryPermissions.ViewStock, null));
        // Administration entries sit at 73 and 74 in their group; the reasons page requires
        // ManageInternal, not ManageWarehouses.
        services.AddMenuItem(new MenuItemDefinition(Extensibility.AdministrationMenuGroup, "Inventory.Warehouses", "inventory/warehouses", 73, InventoryPermissions.ManageWarehouses, null));
        services.AddMenuItem(new MenuItemDefinition(Extensibility.AdministrationMenuGroup, "Inventory.Reasons", "inventory/reasons", 74, InventoryPermissions.ManageInternal, null));
        // Dashboard
        services.AddDashboardWidgetComponent<StockChartWidget>("inventory.stock");
    }
}
