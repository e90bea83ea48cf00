using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Fiscal.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Client;

/// <summary>
/// Client plugin of the fiscal printers: the printers page in the sales menu, the receipt printer
/// choice in the direct sale, the receipt panel on a sales document and the drawer in the header.
/// </summary>
public sealed class FiscalClientPlugin : IClientPlugin
{
    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where FiscalPermissions lives.
        services.AddLocalizationResources(typeof(FiscalPermissions).Assembly);
        // The page itself asks for fiscal.print (FiscalPrinters' Authorize policy).
        services.AddMenuItem(new MenuItemDefinition(Extensibility.SalesMenuGroup, "Fiscal.Title", "fiscal/printers", 60, FiscalPermissions.Print, null));
        // Sales' direct sale asks the slot for the receipt printer (PrileNix.Sales.Client DirectSaleDialog).
        services.AddSlotComponent<ReceiptPrinterChoice>(SalesExtensibility.DirectSaleReceiptSlot, 10, FiscalPermissions.Print);
        services.AddSlotComponent<DocumentFiscalPanel>(SalesExtensibility.DocumentPanelSlot, 6, FiscalPermissions.Print);
        services.AddSlotComponent<DrawerButton>(Extensibility.HeaderSlot, 20, FiscalPermissions.Drawer);
    }
}
