using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Mail.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Client;

/// <summary>Client plugin: the mail menu and the correspondence panels in sales and print previews.</summary>
public sealed class MailClientPlugin : IClientPlugin
{
    public const string MenuGroup = "mail";

    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where MailPermissions lives.
        services.AddLocalizationResources(typeof(MailPermissions).Assembly);
        services.AddMenuGroup(new MenuGroupDefinition(MenuGroup, "Menu.Mail", 28));
        // The "mail" item carries the server's MailMenuBadge (href "mail").
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Mail.Title", "mail", 10, MailPermissions.Use));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Mail.Accounts", "mail/accounts", 20, MailPermissions.Use));
        // The slots hand over CustomerId, DocumentId + DocumentType, and Definition + RecordId.
        services.AddSlotComponent<CustomerCorrespondence>(SalesExtensibility.CustomerTab(MailKeys.CustomerTab), 40, MailPermissions.Use);
        services.AddSlotComponent<DocumentCorrespondence>(SalesExtensibility.DocumentPanelSlot, 10, MailPermissions.Use);
        services.AddSlotComponent<SendPrintButton>(Extensibility.PrintEmailSlot, 10, MailPermissions.Use);
    }
}
