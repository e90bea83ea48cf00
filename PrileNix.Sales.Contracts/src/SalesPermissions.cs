using PrileNix.Contracts.Security;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Sales module permissions. </summary>
public static class SalesPermissions
{
    /// <summary>Customers and addresses.</summary>
    public const string ManageCustomers = "sales.customers.manage";
    /// <summary>
    /// Separators in the values vary between dots, underscores and hyphens, so reference these
    /// constants rather than retyping the strings.
    /// </summary>
    public const string ViewOrders = "sales.orders.view";

    /// <summary>Creating, editing and confirming sales orders.</summary>
    public const string ManageOrders = "sales.orders.manage";

    /// <summary>Shipping.</summary>
    public const string ShipOrders = "sales.orders.ship";

    /// <summary>Registering sales documents of any kind.</summary>
    public const string IssueDocuments = "sales.documents.issue";

    /// <summary>Confirming an order that breaches the credit limit.</summary>
    public const string OverrideCreditLimit = "sales.orders.credit_override";

    /// <summary>
    /// Selling points: availabilities and shop-card numbers,
    /// tariffs and refund cards.
    /// </summary>
    public const string ManagePointsOfSale = "sales.points.manage";
    public const string ManagePortal = "sales.portal.manage";

    /// <summary>A draft correction of an issued document.</summary>
    public const string EditDocuments = "sales.documents.edit";

    /// <summary>Reopening a confirmed or executed order.</summary>
    public const string ReopenOrders = "sales.orders.reopen";

    /// <summary>Correcting an issued document.</summary>
    public const string CorrectDocuments = "sales.documents.correct";

    /// <summary>Editing an issued document.</summary>
    public const string EditIssuedDocuments = "sales.documents.edit-issued";

    /// <summary>Deleting issued documents, by type — one permission per type.</summary>
    public const string DeleteInvoices = "sales.documents.delete.invoice";
    /// <summary>
    /// DeleteOf maps each deletable document type to one of these five; any type it does not map
    /// gets null there.
    /// </summary>
    public const string DeleteReceipts = "sales.documents.delete.receipt";
    public const string DeleteCorrections = "sales.documents.delete.correction";
    public const string DeleteReceiptReturns = "sales.documents.delete.receipt-return";
    /// <summary>
    /// DeleteOf also returns this for AdvanceCorrection, so one permission covers advance invoices
    /// and their corrections.
    /// </summary>
    public const string DeleteAdvanceInvoices = "sales.documents.delete.advance-invoice";

    /// <summary>Deleting an order.</summary>
    public const string DeleteOrders = "sales.orders.delete";

    /// <summary>History of orders and of documents.</summary>
    public const string OrderHistory = "sales.order";
    /// <summary>
    /// Unlike the others, these two values carry no action suffix and equal
    /// SalesAutomation.OrderKind and DocumentKind, so changing one side leaves the other unchanged.
    /// </summary>
    public const string DocumentHistory = "sales.document";

    /// <summary>Excluding orders from reservation calculations.</summary>
    public const string ManageReservations = "sales.orders.reservations";

    /// <summary>Customer groups.</summary>
    public const string ManageCustomerGroups = "sales.customergroups.manage";

    /// <summary>
    /// Placing and editing sales orders distributed between warehouses.
    /// </summary>
    public const string AnyWarehouse = "sales.orders.any_warehouse";

    /// <summary>
    /// Registering and reverting receipts of cash and acquiring
    /// payments against sales documents.
    /// </summary>
    public const string RegisterPayments = "sales.payments.register";
    /// <summary>
    /// Falls under the summary above but is a value of its own, with its own entry in All.
    /// </summary>
    public const string RevertPayments = "sales.payments.revert";

    /// <summary>Shipping beyond what was paid for or available.</summary>
    public const string ShipOver = "sales.orders.ship_over";

    /// <summary>
    /// The line fields behind the magnifier — article, color, size,
    /// dimensions.
    /// </summary>
    public const string EditLineDetails = "sales.documents.line_details";

    /// <summary>Discounts in the document prices.</summary>
    public const string GiveDiscounts = "sales.documents.discounts";

    /// <summary>Changing the currency exchange rate of a document.</summary>
    public const string ChangeExchangeRate = "sales.documents.exchange_rate";

    /// <summary>Confirming an order whose prices differ from the computed ones.</summary>
    public const string OverrideOrderPrices = "sales.orders.price_override";

    /// <summary>Editing the prices of a binding contract order.</summary>
    public const string OverrideBindingPrices = "sales.prices.override_contract";

    /// <summary>
    /// The permission for deleting one document, by its type.
    /// null — the type cannot be deleted.
    /// </summary>
    public static string? DeleteOf(SalesDocumentType type) => type switch
    {
        SalesDocumentType.Invoice => DeleteInvoices,
        SalesDocumentType.Receipt => DeleteReceipts,
        SalesDocumentType.Correction => DeleteCorrections,
        SalesDocumentType.ReceiptReturn => DeleteReceiptReturns,
        SalesDocumentType.AdvanceInvoice or SalesDocumentType.AdvanceCorrection
            => DeleteAdvanceInvoices,
        _ => null,
    };

    /// <summary>
    /// Each entry's second argument is always "Permission." followed by the constant's value, and
    /// every entry uses "Menu.Sales", so renaming a value means editing that key as well. The order
    /// differs from the declaration order, with ShipOver placed after ShipOrders. There are 29
    /// entries; OrderHistory and DocumentHistory are not among them.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(ManageCustomers, "Permission.sales.customers.manage", "Menu.Sales"),
        new(ViewOrders, "Permission.sales.orders.view", "Menu.Sales"),
        new(ManageOrders, "Permission.sales.orders.manage", "Menu.Sales"),
        new(ShipOrders, "Permission.sales.orders.ship", "Menu.Sales"),
        new(ShipOver, "Permission.sales.orders.ship_over", "Menu.Sales"),
        new(IssueDocuments, "Permission.sales.documents.issue", "Menu.Sales"),
        new(OverrideCreditLimit, "Permission.sales.orders.credit_override", "Menu.Sales"),
        new(ManagePointsOfSale, "Permission.sales.points.manage", "Menu.Sales"),
        new(ManagePortal, "Permission.sales.portal.manage", "Menu.Sales"),
        new(EditDocuments, "Permission.sales.documents.edit", "Menu.Sales"),
        new(ReopenOrders, "Permission.sales.orders.reopen", "Menu.Sales"),
        new(CorrectDocuments, "Permission.sales.documents.correct", "Menu.Sales"),
        new(EditIssuedDocuments, "Permission.sales.documents.edit-issued", "Menu.Sales"),
        new(DeleteInvoices, "Permission.sales.documents.delete.invoice", "Menu.Sales"),
        new(DeleteReceipts, "Permission.sales.documents.delete.receipt", "Menu.Sales"),
        new(DeleteCorrections, "Permission.sales.documents.delete.correction", "Menu.Sales"),
        new(DeleteReceiptReturns, "Permission.sales.documents.delete.receipt-return", "Menu.Sales"),
        new(DeleteAdvanceInvoices, "Permission.sales.documents.delete.advance-invoice", "Menu.Sales"),
        new(DeleteOrders, "Permission.sales.orders.delete", "Menu.Sales"),
        new(ManageReservations, "Permission.sales.orders.reservations", "Menu.Sales"),
        new(ManageCustomerGroups, "Permission.sales.customergroups.manage", "Menu.Sales"),
        new(AnyWarehouse, "Permission.sales.orders.any_warehouse", "Menu.Sales"),
        new(RegisterPayments, "Permission.sales.payments.register", "Menu.Sales"),
        new(RevertPayments, "Permission.sales.payments.revert", "Menu.Sales"),
        new(EditLineDetails, "Permission.sales.documents.line_details", "Menu.Sales"),
        new(GiveDiscounts, "Permission.sales.documents.discounts", "Menu.Sales"),
        new(ChangeExchangeRate, "Permission.sales.documents.exchange_rate", "Menu.Sales"),
        new(OverrideOrderPrices, "Permission.sales.orders.price_override", "Menu.Sales"),
        new(OverrideBindingPrices, "Permission.sales.prices.override_contract", "Menu.Sales"),
    ];
}

/// <summary>Short names of the sales permissions used by the endpoints and the order list.</summary>
public static class Permissions
{
    public const string OrdersView = SalesPermissions.ViewOrders;
    public const string OrdersManage = SalesPermissions.ManageOrders;
    public const string OrdersDelete = SalesPermissions.DeleteOrders;
    public const string CustomersManage = SalesPermissions.ManageCustomers;
    public const string PointsManage = SalesPermissions.ManagePointsOfSale;
}
