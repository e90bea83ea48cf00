/*
 * Holds the sales module's slot identifiers as string constants, plus a helper that builds tab
 * slot identifiers for the customer card from a fixed prefix.
 */
namespace PrileNix.Sales.Contracts;

/// Identifikátory slotů prodejního modulu.
public static class SalesExtensibility
{
    public const string CustomerPurchasesSlot = "sales.customer.purchases";
    public const string CustomerSettlementsSlot = "sales.customer.settlements";
    public const string CustomerRegistrySlot = "sales.customer.registry";

    /// Prefix slotů záložek karty zákazníka.
    public const string CustomerTabPrefix = "sales.customer.tab.";
    /// <summary>
    /// Appends the key unchanged, so CustomerTab("notes") gives "sales.customer.tab.notes". A null
    /// key yields the bare prefix, because C# string concatenation treats null as empty.
    /// </summary>
    public static string CustomerTab(string key) => CustomerTabPrefix + key;
    public const string NewCustomerRegistrySlot = "sales.customer.new.registry";
    public const string FirstSetupRegistrySlot = "sales.setup.registry";
    public const string OrderPaymentsSlot = "sales.order.payments";
    public const string DocumentPanelSlot = "sales.document.panel";
    public const string DocumentNotesSlot = "sales.document.notes";
    public const string DirectSaleCustomerSlot = "sales.directsale.customer";
    public const string DirectSaleReceiptSlot = "sales.directsale.receipt";
    public const string CustomerListToolsSlot = "sales.customers.tools";
}
