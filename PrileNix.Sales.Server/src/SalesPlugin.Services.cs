/*
 * Registers the sales plugin's server-side parts in the dependency-injection container when the
 * host calls ConfigureServices. These include the plugin's database context, scoped application
 * services, the contract interfaces other plugins resolve, domain and post-commit event handlers,
 * a settings page, automation sources, a scheduled job, notification and email templates,
 * numbering, search providers, print definitions and the sales document types. Nothing here runs
 * business logic; each call only records what the container or plugin host builds later. Several
 * concrete services are registered once and then exposed through an interface by a factory that
 * resolves that concrete type, so both lookups share one instance per scope.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server;

/// <summary>
/// The sales plugin: the sales orders and documents, their settings,
/// numbering and printing.
/// </summary>
public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// All registrations go into the single service collection taken from the context.
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;

        // The plugin's own database context is registered through the plugin-specific helper
        // rather than a plain AddDbContext call.
        services.AddPluginDbContext<Infrastructure.SalesDbContext>();
        // Scoped registrations give one instance per scope, so services that depend on each other
        // within a request share the same instances.
        services.AddScoped<Application.SalesOrderService>();
        services.AddScoped<Application.SalesStatsService>();
        services.AddScoped<Application.PointOfSaleService>();
        services.AddScoped<Application.FirstSetupService>();
        services.AddScoped<Application.DirectSaleService>();
        services.AddScoped<Application.DocumentFlagRegistry>();
        services.AddScoped<Application.SalesCalculation>();
        services.AddScoped<Application.LinePriceSources>();
        services.AddScoped<Application.DocumentRates>();
        services.AddScoped<Application.SalesAdvanceInvoices>();
        services.AddScoped<Application.SalesCorrectionService>();
        services.AddScoped<ISalesSyvarioCorrections, Application.SyvarioCorrections>();
        services.AddScoped<Application.ExternalDocumentService>();
        services.AddScoped<IDocumentTypeUsage, Application.SalesDocumentTypeUsage>();
        // IAdvanceInvoices forwards to the SalesAdvanceInvoices registration above instead of
        // naming the class directly. Callers asking by interface and by class then get the same
        // scoped instance rather than two separate ones.
        services.AddScoped<IAdvanceInvoices>(sp => sp.GetRequiredService<Application.SalesAdvanceInvoices>());
        services.AddScoped<Application.SalesPaymentMode>();
        services.AddScoped<IDocumentPaymentStatus, Application.DocumentPaymentStatus>();
        services.AddScoped<Application.SalesPaymentService>();
        // SalesDocumentIssuedEvent has several handlers in this method: this one,
        // StampExemptionBasis, StampProductCodes and the post-commit DocumentIssuedAutomation.
        services.AddDomainEventHandler<SalesDocumentIssuedEvent, Application.SalesPaymentsOnIssue>();
        services.AddScoped<IOrderPaymentsInfo, Application.SalesOrderPaymentsInfo>();
        services.AddScoped<ICustomerExposure, Application.SalesReceivablesExposure>();
        services.AddScoped<ISalesDocumentEditGuard, Application.SalesPaidDocumentGuard>();
        services.AddScoped<ISalesPaymentTransfer, Application.SalesPaymentTransferService>();

        // The four calculation fields take their default values from CalculationDefaults.Standard
        // via ToString. Each default is therefore an enum member name, matching the options
        // EnumOptions builds from that same enum.
        var defaults = CalculationDefaults.Standard;
        // Settings live under the "sales" key with "Sales.Settings" as their label resource. Each
        // Number call passes a default followed by a range. For example, reservation days default
        // to 7 within 1 to 365, reminder days to 1 within 0 to 30, and shipping tolerance to 0
        // within 0 to 100.
        services
            .AddPluginSettings("sales", "Sales.Settings")
            .Field("calculation.vat", "Sales.Settings.VatCalculation", ParameterType.Select,
                defaults.Vat.ToString(), EnumOptions<VatCalculation>())
            .Field("calculation.basis.invoice_no_tax_id", "Sales.Settings.InvoiceWithoutTaxIdBasis",
                ParameterType.Select, defaults.InvoiceWithoutTaxId.ToString(),
                EnumOptions<PriceBasis>())
            .Field("calculation.basis.invoice", "Sales.Settings.InvoiceBasis",
                ParameterType.Select, defaults.Invoice.ToString(),
                EnumOptions<PriceBasis>())
            .Field("calculation.discounts", "Sales.Settings.DiscountCombination",
                ParameterType.Select, defaults.Discounts.ToString(),
                EnumOptions<DiscountCombination>())
            .Field("documents.removal", "Sales.Settings.DocumentRemoval",
                ParameterType.Select, "Cancel",
                EnumOptions<DocumentRemovalMode>())
            .Field("reservation.reserve", "Sales.Settings.ReserveStock",
                ParameterType.Boolean, "true")
            .Field("reservation.mode", "Sales.Settings.ReservationMode",
                ParameterType.Select, "Indefinite",
                EnumOptions<ReservationMode>())
            .Number("reservation.days", "Sales.Settings.ReservationDays", 7, 1, 365)
            .Field("reservation.working_days", "Sales.Settings.ReservationWorkingDays",
                ParameterType.Boolean, "true")
            .Number("reservation.remind_days", "Sales.Settings.ReservationRemindDays", 1, 0, 30)
            .Number("shipping.tolerance", "Sales.Settings.ShippingTolerance", 0, 0, 100)
                .Field("shipping.over", "Sales.Settings.ShippingOver", ParameterType.Select,
                "Block",
                EnumOptions<ShipmentOverMode>())
            // One switch for the SMS messages to customers, whatever they are for.
            .Field("portal.sms", "Sales.Settings.PortalSms", ParameterType.Boolean, "true");

        // This handler reacts to the stock-side StockReservationExpiredEvent. The order-side
        // SalesOrderReservationExpiredEvent is handled separately by the post-commit handlers
        // further down.
        services.AddDomainEventHandler<StockReservationExpiredEvent, Application.MarkExpiredReservation>();
        services.AddDomainEventHandler<SalesDocumentIssuedEvent, Application.StampExemptionBasis>();

        services.AddScoped<Application.SplitPaymentCheck>();

        // A document's product codes are stamped at issue, and re-stamped when
        // the document changes after that.
        services.AddDomainEventHandler<SalesDocumentIssuedEvent, Application.StampProductCodes>();
        // The same handler class is registered for two events, so it is resolved for both the
        // issued and the changed event.
        services.AddDomainEventHandler<SalesDocumentChangedEvent, Application.StampProductCodes>();

        // Editing, cancelling and removing documents, and deleting orders, each have a scoped
        // service of their own.
        services.AddScoped<Application.SalesDocumentEditing>();
        services.AddScoped<Application.SalesDocumentCancelling>();
        services.AddScoped<Application.SalesDocumentRemoval>();
        services.AddScoped<Application.SalesOrderDeleting>();
        // The staff is told, after the commit.
        services.AddPostCommitEventHandler<SalesOrderReservationExpiredEvent, Application.NotifyExpiredReservation>();
        // An order that has just been confirmed, and one whose reservation has
        // run out, start whatever rules were set up for them.
        services.AddPostCommitEventHandler<SalesOrderConfirmedEvent, Application.OrderConfirmedAutomation>();
        // SalesOrderReservationExpiredEvent has two post-commit handlers: the staff notification
        // above and this automation trigger.
        services.AddPostCommitEventHandler<SalesOrderReservationExpiredEvent, Application.ReservationExpiredAutomation>();
        // A document that has been issued, along with the order it was made from.
        services.AddPostCommitEventHandler<SalesDocumentIssuedEvent, Application.DocumentIssuedAutomation>();
        // Each automation source passes a key, a label resource and then the field names it
        // exposes to rules. The three sources share five fields.
        services.AddAutomationSource(
            "sales.order.confirmed", "Automation.sales.order.confirmed",
            "subject", "number", "customer", "customerTaxId", "gross");
        services.AddAutomationSource(
            "sales.order.reservation-expired", "Automation.sales.order.reservation-expired",
            "subject", "number", "customer", "customerTaxId", "gross");
        // Only the document-issued source adds the "order" field on top of the shared five.
        services.AddAutomationSource(
            "sales.document.issued", "Automation.sales.document.issued",
            "subject", "number", "customer", "customerTaxId", "gross", "order");
        // This post-commit handler runs after a stock movement is posted. The
        // "sales.reservation_stock_arrived" template registered below takes "products" and
        // "movement" among its fields.
        services.AddPostCommitEventHandler<StockMovementPostedEvent, Application.NotifyGoodsForMissingReservations>();
        // The reservation reminders run every morning at seven.
        services.AddScheduledJob<Application.ReservationReminderJob>(
            "sales.reservation-reminders", "Job.sales.reservation-reminders", "0 7 * * *");

        // The messages the staff gets about a reservation, each with a template
        // of its own.
        services.AddNotificationTemplate("sales.reservation_expiring",
            "Sales.Reservation.ExpiringTemplate", "number", "until");
        // This template takes only "number", while the expiring template also takes "until".
        services.AddNotificationTemplate("sales.reservation_expired",
            "Sales.Reservation.ExpiredTemplate", "number");
        services.AddNotificationTemplate("sales.reservation_stock_arrived",
            "Sales.Reservation.ArrivedTemplate", "number", "products", "movement");
        services.AddScoped<Application.DocumentDraftService>();
        services.AddScoped<Application.CustomerGroupService>();
        // Assistant tools.
        SalesAgentTools.AddSalesAgentTools(services);
        services.AddScoped<ISalesDocumentIssuer, Application.SalesDocumentIssuer>();
        services.AddScoped<IDirectSales, Application.DirectSales>();
        services.AddScoped<ICustomerLookup, Application.CustomerLookup>();
        services.AddScoped<INotificationCustomerPhones, Application.CustomerPhones>();
        services.AddScoped<ISalesOrderLookup, Application.SalesOrderLookup>();
        services.AddScoped<ISalesDemand, Application.SalesDemand>();
        services.AddScoped<ISalesOrderGateway, Application.SalesOrderGateway>();
        services.AddScoped<Application.OrderShippingService>();
        // This uses the same forwarding pattern as advance invoices: OrderShippingService and
        // ISalesOrderShipping resolve to one scoped instance.
        services.AddScoped<ISalesOrderShipping>(sp => sp.GetRequiredService<Application.OrderShippingService>());
        services.AddScoped<Application.SalesDocumentReader>();
        // The reader is forwarded the same way, so the class and its interface share an instance
        // per scope.
        services.AddScoped<ISalesDocumentReader>(sp => sp.GetRequiredService<Application.SalesDocumentReader>());
        services.AddScoped<ISalesVatRegister, Application.SalesVatRegister>();
        services.AddScoped<ISalesImport, Application.SalesImportService>();
        services.AddScoped<ISalesCorrespondence, Application.SalesCorrespondence>();
        services.AddScoped<Application.SalesWarehouseRules>();
        services.AddScoped<Application.SalesLineRules>();
        services.AddScoped<ISalesDocumentFlags, Application.SalesDocumentFlags>();
        services.AddScoped<ICustomerRegistry, Application.CustomerRegistry>();
        services.AddScoped<IInternalDocumentLinks, Application.InventoryLinks>();
        services.AddScoped<IPointOfSaleDirectory, Application.PointOfSaleDirectory>();
        // Unlike the other interfaces here, IAutomaticPointOfSale comes from the Application
        // namespace rather than the contracts.
        services.AddScoped<Application.IAutomaticPointOfSale, Application.AutomaticPointOfSale>();
        services.AddScoped<Application.DocumentPoints>();
        services.AddScoped<IListScope, Application.PointOfSaleListScope>();
        services.AddScoped<IWarehouseOwners, Application.PointOfSaleWarehouses>();
        // Each point of sale has its own numbering scope.
        services.AddScoped<INumberingScopeSource, Application.PointOfSaleNumbering>();
        // Sales orders are given two numbering scopes, None and Warehouse, whereas each type in
        // the loop below gets None only.
        services.AddDocumentTypeNumbering("sales.order", NumberingScope.None,
            NumberingScope.Warehouse);
        // The loop covers the seven document types registered at the end of this method other than
        // the order. A type added there gets no numbering entry unless its code is also added
        // here.
        foreach (var code in new[]
        {
            "sales.invoice", "sales.receipt", "sales.advance_invoice",
            "sales.advance_correction", "sales.correction", "sales.receipt_return",
            "sales.syvario_refund",
        })
        {
            services.AddDocumentTypeNumbering(code, NumberingScope.None);
        }
        // DocumentPoints is registered as a class above and forwarded here, so both lookups share
        // one instance per scope.
        services.AddScoped<IDocumentPoints>(sp => sp.GetRequiredService<Application.DocumentPoints>());
        services.AddScoped<Application.PortalService>();
        // PortalService is forwarded to ICustomerPortal, sharing one instance per scope.
        services.AddScoped<ICustomerPortal>(sp => sp.GetRequiredService<Application.PortalService>());
        services.AddScoped<ICustomerPrices, Application.CustomerPrices>();
        services.AddScoped<ICustomerCredit, Application.CustomerCredit>();
        services.AddScoped<Application.PortalAuthService>();
        services.AddScoped<ICustomerSessionValidator, Application.PortalSessionValidator>();
        // This registers the ASP.NET Core data protection services in the container.
        services.AddDataProtection();

        // The messages the portal sends, each with a template of its own.
        services.AddNotificationTemplate("sales.portal_login",
            "Sales.Portal.LoginTemplate", "link", "minutes", "name");
        // The code template takes "code" where the login template takes "link"; both also take
        // "minutes" and "name".
        services.AddNotificationTemplate("sales.portal_code",
            "Sales.Portal.CodeTemplate", "code", "minutes", "name");

        // Permissions, localization resources and validators are all read from the assembly
        // holding SalesPermissions.
        services.AddPermissions(SalesPermissions.All);
        services.AddLocalizationResources(typeof(SalesPermissions).Assembly);
        // Help resources come from the assembly of this plugin class, not from the one holding
        // SalesPermissions.
        services.AddHelpResources(GetType().Assembly);
        // With includeInternalTypes set to false, only public validator types in that assembly are
        // registered.
        services.AddValidatorsFromAssembly(typeof(SalesPermissions).Assembly, includeInternalTypes: false);

        SalesListRegistrations.AddSalesLists(services);

        // What is typed into the quick search.
        services.AddSearchProvider<Application.CustomerSearch>(
            "sales.customers", "Sales.Customers", "sales.orders.view", 10);
        services.AddSearchProvider<Application.DocumentSearch>(
            "sales.documents", "Sales.Documents", "sales.orders.view", 20);
        services.AddSearchProvider<Application.OrderSearch>(
            "sales.orders", "Sales.Orders", "sales.orders.view", 30);

        // One template class serves both email keys, each guarded by the same permission.
        services.AddEmailTemplate<Application.SalesDocumentEmailTemplate>("ksef.confirmation", "sales.orders.view");
        services.AddEmailTemplate<Application.SalesDocumentEmailTemplate>("sales.statement", "sales.orders.view");

        // The invoice print provider is only registered as a scoped service, while the statement
        // and order providers are added as print definitions with their own columns.
        services.AddScoped<Printing.SalesInvoicePrintProvider>();
        // Each Column call adds a column key with its label resource. The statement shows unit,
        // price, rate and VAT value.
        services.AddPrintDefinition<Printing.SalesStatementPrintProvider>(
                "sales.statement", "Print.Statement", "sales.orders.view")
            .Column("unit", "Catalog.Product.Unit")
            .Column("price", "Sales.Order.NetPrice")
            .Column("rate", "Sales.Order.VatRate")
            .Column("vat", "Sales.Line.VatValue");
        // The order print adds code and shipped columns, and shares the price and rate columns
        // with the statement.
        services.AddPrintDefinition<Printing.SalesOrderPrintProvider>(
                "sales.order", "Print.Order", "sales.orders.view")
            .Column("code", "Common.Code")
            .Column("shipped", "Sales.Order.Shipped")
            .Column("price", "Sales.Order.NetPrice")
            .Column("rate", "Sales.Order.VatRate");
        // The sales document types.
        services.AddDocumentType("sales.order", "Document.SalesOrder", DocumentKind.Sales, "ZS",
            null, default(NumberingPeriod), false, true);
        services.AddDocumentType("sales.invoice", "Document.SalesInvoice", DocumentKind.Sales, "FV",
            null, default(NumberingPeriod), false, false);
        services.AddDocumentType("sales.receipt", "Document.SalesReceipt", DocumentKind.Sales, "PA",
            null, default(NumberingPeriod), false, true);
        services.AddDocumentType("sales.advance_invoice", "Document.SalesAdvanceInvoice", DocumentKind.Sales, "FZ",
            null, default(NumberingPeriod), false, true);
        // Every correcting type names the type it corrects, e.g. the syvario refund corrects a
        // receipt return, which in turn corrects a receipt.
        services.AddDocumentType("sales.advance_correction", "Document.SalesAdvanceCorrection", DocumentKind.Sales, "KFZ",
            null, default(NumberingPeriod), false, false,
            follows: "sales.advance_invoice");
        // Unlike the other correcting types, the correction is given no follows argument.
        services.AddDocumentType("sales.correction", "Document.SalesCorrection", DocumentKind.Sales, "FK",
            null, default(NumberingPeriod), false, false);
        // A return only ever of the receipt it returns.
        services.AddDocumentType("sales.receipt_return", "Document.SalesReceiptReturn", DocumentKind.Sales, "ZW",
            null, default(NumberingPeriod), false, false,
            follows: "sales.receipt");
        // The syvario refund corrects a receipt return.
        services.AddDocumentType("sales.syvario_refund", "Document.SalesSyvarioRefund", DocumentKind.Sales, "ZTF",
            null, default(NumberingPeriod), false, false,
            follows: "sales.receipt_return");

        // Dashboard widgets are registered last, through a helper on this class that takes the
        // same collection.
        AddDashboardWidgets(services);
    }
}
