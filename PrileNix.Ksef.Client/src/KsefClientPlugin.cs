using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Ksef.Client.Widgets;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Client;

/// <summary>
/// Client plugin of KSeF: its menu (submissions, purchases, purchase rules, sales), the KSeF panel
/// on a sales document, the hint at its notes, the KSeF buttons on a cost and the status widget.
/// </summary>
public sealed class KsefClientPlugin : IClientPlugin
{
    public const string MenuGroup = "ksef";

    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where KsefPermissions lives.
        services.AddLocalizationResources(typeof(KsefPermissions).Assembly);
        services.AddSingleton<IValidator<SaveKsefPurchaseRuleRequest>, SaveKsefPurchaseRuleRequestValidator>();
        services.AddMenuGroup(new MenuGroupDefinition(MenuGroup, "Menu.Ksef", 27));
        // Each item asks for the permission its page's Authorize policy names; the "ksef/purchases"
        // item carries the server's KsefPurchasesMenuBadge.
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Ksef.Submissions", "ksef/submissions", 10, KsefPermissions.Send));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Ksef.Purchases", "ksef/purchases", 20, KsefPermissions.Import));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Ksef.PurchaseRules", "ksef/purchase-rules", 30, KsefPermissions.Import));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Ksef.Sales", "ksef/sales", 40, KsefPermissions.SalesImport));
        // The slots hand over DocumentId + DocumentType, DocumentType, and KsefNumber.
        services.AddSlotComponent<DocumentKsefPanel>(SalesExtensibility.DocumentPanelSlot, 8, KsefPermissions.Send);
        services.AddSlotComponent<KsefNotesHint>(SalesExtensibility.DocumentNotesSlot, 10, null);
        services.AddSlotComponent<KsefInvoiceButtons>("finance.ksef_invoice", 10, KsefPermissions.Import);
        services.AddDashboardWidgetComponent<KsefStatusWidget>(KsefKeys.StatusWidget);
    }
}
