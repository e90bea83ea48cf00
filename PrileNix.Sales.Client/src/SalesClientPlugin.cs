/*
 * Registers the Sales client's pieces with dependency injection: localization resources, a scoped
 * price client, request validators, slot components, menu entries, point-of-sale state, a create
 * window and dashboard widgets. The point-of-sale registrations work as a pair: CurrentPointOfSale
 * writes the chosen Id onto PointOfSaleRequestHeader, and that same header instance is also
 * exposed as IApiRequestHeaders.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>Client plugin: features slot components into the renderer's named layout areas.</summary>
public sealed class SalesClientPlugin : IClientPlugin
{
    public void Configure(IServiceCollection services)
    {
        services.AddLocalizationResources(typeof(SalesPermissions).Assembly);
        services.AddScoped<SalesPriceClient>();
        // Validators are singletons, so one instance of each is shared for the life of the
        // container.
        services.AddSingleton<IValidator<SaveCustomerRequest>, SaveCustomerRequestValidator>();
        services.AddSingleton<IValidator<SaveCustomerGroupRequest>, SaveCustomerGroupRequestValidator>();
        services.AddSingleton<IValidator<CreateSalesOrderRequest>, CreateSalesOrderRequestValidator>();
        services.AddSingleton<IValidator<SaveDeliveryAddressRequest>, SaveDeliveryAddressRequestValidator>();
        services.AddSingleton<IValidator<SaveCustomerContactRequest>, SaveCustomerContactRequestValidator>();
        services.AddSingleton<IValidator<InvitePortalRequest>, InvitePortalRequestValidator>();
        // The orders surface
        services.AddSlotComponent<CustomerPortal>(SalesExtensibility.CustomerTab("portal"), 90, "sales.orders.view");
        services.AddSlotComponent<DocumentPayments>("sales.document.panel", 4, "sales.orders.view");
        services.AddSlotComponent<OrderPaymentsPanel>("sales.order.payments", 4, "sales.orders.view");
        // Each Sales-group entry requires sales.orders.view, while the administration entries
        // below use sales.points.manage or sales.orders.manage.
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.Orders", "sales/orders", 10, "sales.orders.view", null));
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.Documents", "sales/documents", 20, "sales.orders.view", null));
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.DocumentLines", "sales/document-lines", 25, "sales.orders.view", null));
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.CancelledDocuments", "sales/cancelled-documents", 26, "sales.orders.view", null));
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.Customers", "sales/customers", 30, "sales.orders.view", null));
        services.AddMenuItem(new MenuItemDefinition("sales", "Sales.CustomerGroups", "sales/customer-groups", 31, "sales.orders.view", null));
        // The number argument does not follow the order of these calls: Setup has 69, PointsOfSale
        // 71 and ShortageReasons 76.
        services.AddMenuItem(new MenuItemDefinition("administration", "Sales.Setup.Title", "sales/setup", 69, "sales.points.manage", null));
        services.AddMenuItem(new MenuItemDefinition("administration", "Sales.ShortageReasons", "sales/shortage-reasons", 76, "sales.orders.manage", null));
        services.AddMenuItem(new MenuItemDefinition("administration", "Sales.PointsOfSale", "sales/points-of-sale", 71, "sales.points.manage", null));
        // The current point of sale: one shell-shared state, the request header it sets,
        // the inline selector that swaps it, and the assignment on user screens.
        services.AddSingleton<CurrentPointOfSale>();
        // Singleton so that the header CurrentPointOfSale sets, itself a singleton, is the one
        // instance resolved everywhere.
        services.AddSingleton<PointOfSaleRequestHeader>();
        // The factory returns the already registered PointOfSaleRequestHeader instead of building
        // a new one. A plain AddSingleton<IApiRequestHeaders, PointOfSaleRequestHeader> would
        // create a second instance whose Id is never set.
        services.AddSingleton<IApiRequestHeaders>(sp => sp.GetRequiredService<PointOfSaleRequestHeader>());
        // The selector is the only slot component here registered with null in the permission
        // position.
        services.AddSlotComponent<PointOfSaleSelector>("layout.header", 10, null);
        services.AddSlotComponent<UserPointsOfSale>("admin.user", 10, "sales.points.manage");
        services.AddSingleton<IValidator<SavePointOfSaleRequest>, SavePointOfSaleRequestValidator>();
        // The quick sale, the external receipt and the order dialog
        services.AddSingleton<IValidator<DirectSaleRequest>, DirectSaleRequestValidator>();
        services.AddSingleton<IValidator<ExternalDocumentRequest>, ExternalDocumentRequestValidator>();
        // One create window type is registered under four keys covering receipts, invoices, new
        // orders and new customers.
        services.AddCreateWindow<SalesCreateWindow>("sales.document.receipt", "sales.document.invoice",
            "sales.order.new", "sales.customer.new");
        // Dashboard
        services.AddDashboardWidgetComponent<Widgets.PeriodSalesWidget>("sales.period-sales");
        services.AddDashboardWidgetComponent<Widgets.SalesComparisonWidget>("sales.period-comparison");
        services.AddDashboardWidgetComponent<Widgets.SalesRankingWidget>("sales.ranking");
        services.AddDashboardWidgetComponent<Widgets.OrdersByStatusWidget>("sales.orders-by-status");
    }
}
