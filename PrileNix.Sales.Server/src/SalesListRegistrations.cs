/*
 * Declares the sales module's list and form metadata: queryable entities over the sales database
 * context with their fields, SQL-computed columns and relations, a customer edit form, and the
 * list views built on those entities. Each list refers to an entity by its string key, and its
 * dotted columns walk the relations that entity declares, so keys and relation names must stay in
 * step. The payment columns of the document register are built from private SQL fragment
 * constants. These constants are concatenated at compile time into CASE expressions that share one
 * notion of a document's root, its gross sum and its paid sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server;

/// <summary>
/// Every SQL fragment here uses the {t} placeholder for the entity's own row, as in {t}."Id". Every
/// query entity and list is tied to the same "sales.orders.view" permission string.
/// </summary>
internal static class SalesListRegistrations {
    /// <summary>
    /// Registration is one fluent chain per entity, form or list. Entities come before the lists
    /// that name them, and AddExtensibleEntity is called for the two keys that use WithCustomFields
    /// (document-line and customer) plus the order-line key.
    /// </summary>
    public static void AddSalesLists(this IServiceCollection services) {
        // Roles is read as a bit mask by the two computed flags. Bit 1 is supplier and bit 2 is
        // recipient, so Roles = 3 sets both flags and Roles = 2 sets only IsRecipient. The Group
        // relation joins through GroupId to the customer-group entity below, which the customers
        // list reads as Group.Name.
        services.AddQueryEntity<SalesDbContext, Customer>("sales.customer", "Sales.Customer",
                "sales.orders.view")
            .Field("Name", "Common.Name")
            .Field("TaxId", "Sales.Customer.TaxId")
            .Field("Email", "Sales.Customer.Email")
            .Field("Street", "Sales.Customer.Street")
            .Field("PostalCode", "Sales.Customer.PostalCode")
            .Field("City", "Sales.Customer.City")
            .Field("IsActive", "Common.Active")
            .Field("Type", "Sales.Customer.Type")
            .Computed("IsSupplier", "Sales.Customer.IsSupplier", "({t}.\"Roles\" & 1) <> 0")
            .Computed("IsRecipient", "Sales.Customer.IsRecipient", "({t}.\"Roles\" & 2) <> 0")
            .Field("PaymentMethod", "Sales.Customer.PaymentMethod")
            .Field("PaymentTermDays", "Sales.Customer.PaymentTermDays")
            .Field("CreditLimit", "Sales.Customer.CreditLimit", format: "N2")
            .Field("DiscountPercent", "Sales.Customer.DiscountPercent", format: "N2")
            .Field("Currency", "Sales.Customer.Currency")
            .Field("RequiresVerification", "Sales.Customer.RequiresVerification")
            .Relation("Group", "sales.customer-group", "GroupId", "Sales.CustomerGroup")
            .WithCustomFields()
            .Card("sales/customers/{id}", null, "Name");

        // Customer groups get no card, relation or custom fields. Their payment method, term and
        // discount fields match the customer fields that the customer form's Inherit checkboxes
        // refer to.
        services.AddQueryEntity<SalesDbContext, CustomerGroup>("sales.customer-group", "Sales.CustomerGroup",
                "sales.orders.view")
            .Field("Code", "Common.Code")
            .Field("Name", "Common.Name")
            .Field("IsActive", "Common.Active")
            .Field("PaymentMethod", "Sales.Customer.PaymentMethod")
            .Field("PaymentTermDays", "Sales.Customer.PaymentTermDays")
            .Field("DiscountPercent", "Sales.Customer.DiscountPercent", format: "N2");

        // DeliveryHours keeps the hour and minute part (first five characters) of each time and
        // joins them with a dash. 08:00:00 and 16:00:00 give "08:00–16:00". concat_ws skips NULLs,
        // so only a start time gives "08:00". With both NULL the result is '' and NULLIF turns it
        // into NULL. HasShortage is true when any order line of this order carries a ShortageCode.
        services.AddQueryEntity<SalesDbContext, SalesOrder>("sales.order", "Sales.Order", "sales.orders.view")
            .Summable("NetTotal", "VatTotal", "GrossTotal")
            .Field("Number", "Common.Number")
            .Field("Status", "Common.Status")
            .Field("CreatedAt", "Common.Date")
            .Field("Note", "Sales.Order.Note")
            .Field("RecipientName", "Sales.Order.Recipient")
            .Field("PointOfSaleCode", "Sales.PointOfSale")
            .Field("NetTotal", "Sales.Order.NetTotal", format: "N2")
            .Field("VatTotal", "Sales.Document.VatTotal", format: "N2")
            .Field("GrossTotal", "Sales.Order.GrossTotal", format: "N2")
            .Field("Currency", "Sales.Document.Currency")
            .Field("CurrencyGross", "Sales.Document.CurrencyGross", format: "N2")
            .Field("CustomerOrderNumber", "Sales.Order.CustomerOrderNumber")
            .Field("PriceBasis", "Sales.PriceBasis")
            .Field("ReservationState", "Sales.Reservation.State")
            .Field("ReservationMode", "Sales.Reservation.Mode")
            .Field("ReservedUntil", "Sales.Reservation.Until", format: "d")
            .Field("ReserveStock", "Sales.Order.ReserveStock")
            .Field("ConfirmedByName", "Sales.Order.ConfirmedBy")
            .Field("DeliveryDate", "Sales.Order.DeliveryDate", format: "d")
            .Computed("DeliveryHours", "Sales.Order.DeliveryHours",
                "NULLIF(concat_ws('–', left({t}.\"DeliveryFrom\"::text, 5), left({t}.\"DeliveryTo\"::text, 5)), '')",
                ListFieldType.Text)
            .Computed("HasShortage", "Sales.Order.HasShortage",
                "EXISTS (SELECT 1 FROM sales.order_lines ol WHERE ol.\"OrderId\" = {t}.\"Id\" " +
                "AND ol.\"ShortageCode\" IS NOT NULL)")
            // Ukryty klucz dla relacji i panelu klienta.
            .Field("CustomerId", "Sales.Customer")
            .Relation("Customer", "sales.customer", "CustomerId", "Sales.Customer")
            .Relation("Warehouse", "inventory.warehouse", "WarehouseId", "Sales.Order.Warehouse")
            .Card("sales/orders/{id}", null, "Number");

        // The three document base filters do not overlap. Cancelled documents of any type go to
        // the cancelled entity, non-cancelled syvario refunds to the refund entity, and the rest
        // here. SoldOn falls back to the issue date on the Europe/Warsaw calendar: 23:30 UTC on 31
        // December becomes 1 January in winter.
        services.AddQueryEntity<SalesDbContext, SalesDocument>("sales.document", "Sales.Document",
                "sales.orders.view")
            .BaseFilter("{t}.\"CancelledAt\" IS NULL AND {t}.\"Type\" <> 'SyvarioRefund'")
            .Summable("NetTotal", "VatTotal", "GrossTotal", "Paid", "PaymentRemaining")
            .Field("Number", "Common.Number")
            .Field("Type", "Common.Type")
            .Field("IssuedAt", "Sales.Document.IssuedAt")
            .Field("OrderNumber", "Sales.Document.Order")
            .Field("CustomerName", "Sales.Document.CustomerName")
            .Field("CustomerTaxId", "Sales.Customer.TaxId")
            .Field("NetTotal", "Sales.Order.NetTotal", format: "N2")
            .Field("VatTotal", "Sales.Document.VatTotal", format: "N2")
            .Field("GrossTotal", "Sales.Order.GrossTotal", format: "N2")
            .Computed("SoldOn", "Sales.Document.SoldOn",
                "COALESCE({t}.\"SoldOn\", ({t}.\"IssuedAt\" AT TIME ZONE 'Europe/Warsaw')::date)",
                ListFieldType.Date, format: "d")
            .Field("PeriodFrom", "Sales.Document.PeriodFrom", format: "d")
            .Field("PeriodTo", "Sales.Document.PeriodTo", format: "d")
            .Field("Currency", "Sales.Document.Currency")
            .Field("CurrencyNet", "Sales.Document.CurrencyNet", format: "N2")
            .Field("CurrencyGross", "Sales.Document.CurrencyGross", format: "N2")
            .Field("ExchangeRate", "Sales.Document.ExchangeRate", format: "0.0000##")
            .Field("DueDate", "Sales.Document.DueDate")
            .Field("PaymentMethod", "Sales.Customer.PaymentMethod")
            .Field("SplitPayment", "Sales.Document.SplitPayment")
            .Field("RecipientName", "Sales.Order.Recipient")
            .Field("PointOfSaleCode", "Sales.PointOfSale")
            .Field("IssuedBy", "Sales.Document.IssuedByColumn")
            .Computed("Unsettled", "Sales.Document.Unsettled", UnsettledExpression)
            .Field("GoodsIssueNumber", "Sales.Document.GoodsIssue")
            .Field("SourceNumber", "Sales.Document.Source")
            .Field("CustomerOrderNumber", "Sales.Order.CustomerOrderNumber")
            .Field("PriceBasis", "Sales.PriceBasis")
            .Field("FiscalNumber", "Sales.Document.FiscalNumber")
            .Field("FiscalPrinterNumber", "Sales.Document.FiscalPrinterUnique")
            .Computed("IsCorrection", "Sales.Correction.Flag",
                "{t}.\"Type\" IN ('Correction', 'ReceiptReturn', 'SyvarioRefund', 'AdvanceCorrection')")
            .Computed("ToKsef", "Sales.Document.ToKsef",
                "{t}.\"ArchiveSource\" IS NULL AND NOT {t}.\"OutsideKsef\" AND {t}.\"Type\" NOT IN " +
                "('Receipt', 'ReceiptReturn', 'SyvarioRefund')")
            .ComputedDictionary("PaymentStatus", "Sales.Payment.Status", PaymentStatusExpression,
                "Enum.SalesPaymentStatus.")
            .Computed("Paid", "Sales.Payment.Paid", PaidExpression, ListFieldType.Number, format: "N2")
            .Computed("PaymentRemaining", "Sales.Payment.Remaining", PaymentRemainingExpression,
                ListFieldType.Number, format: "N2")
            .Field("CorrectedNumber", "Sales.Correction.Corrected")
            .Field("StockReturnNumber", "Sales.Correction.StockReturn")
            .Field("CustomerId", "Sales.Customer")
            .Relation("Customer", "sales.customer", "CustomerId", "Sales.Customer")
            .Relation("Order", "sales.order", "OrderId", "Sales.Order")
            .Card("sales/documents/{id}", null, "Number")
            .LinkTo("CustomerName", "Customer")
            .LinkTo("OrderNumber", "Order");

        // Faktury skasowane (soft-delete).
        services.AddQueryEntity<SalesDbContext, SalesDocument>("sales.document-cancelled", "Sales.CancelledDocument",
                "sales.orders.view")
            .BaseFilter("{t}.\"CancelledAt\" IS NOT NULL")
            .Field("Number", "Common.Number")
            .Field("Type", "Common.Type")
            .Field("IssuedAt", "Sales.Document.IssuedAt")
            .Field("CustomerName", "Sales.Customer")
            .Field("CustomerTaxId", "Sales.Customer.TaxId")
            .Field("GrossTotal", "Sales.Order.GrossTotal", format: "N2")
            .Field("KsefNumber", "Sales.Document.KsefNumber")
            .Field("FiscalNumber", "Sales.Document.FiscalNumber")
            .Field("CancelledAt", "Sales.Cancel.At")
            .Field("CancelledBy", "Sales.Cancel.By")
            .Field("CancelReason", "Sales.Cancel.Reason")
            .Card("sales/documents/{id}", null, "Number");

        // Zwroty SyvaRio — osobny rejestr.
        services.AddQueryEntity<SalesDbContext, SalesDocument>("sales.document-syvario-refund",
                "Sales.SyvarioRefund", "sales.orders.view")
            .BaseFilter("{t}.\"CancelledAt\" IS NULL AND {t}.\"Type\" = 'SyvarioRefund'")
            .Summable("NetTotal", "VatTotal", "GrossTotal")
            .Field("Number", "Common.Number")
            .Field("IssuedAt", "Sales.Document.IssuedAt")
            .Field("CorrectedNumber", "Sales.Correction.Corrected")
            .Field("CustomerName", "Sales.Document.CustomerName")
            .Field("PointOfSaleCode", "Sales.PointOfSale")
            .Field("NetTotal", "Sales.Order.NetTotal", format: "N2")
            .Field("VatTotal", "Sales.Document.VatTotal", format: "N2")
            .Field("GrossTotal", "Sales.Order.GrossTotal", format: "N2")
            .Field("CustomerId", "Sales.Customer")
            .Relation("Customer", "sales.customer", "CustomerId", "Sales.Customer")
            .Card("sales/documents/{id}", null, "Number")
            .LinkTo("CustomerName", "Customer");

        // Pozycje faktur (płaska lista): jedna linia = jeden wiersz, bez faktur skasowanych.
        services.AddQueryEntity<SalesDbContext, SalesDocumentLine>("sales.document-line", "Sales.DocumentLine",
                "sales.orders.view")
            .BaseFilter("NOT EXISTS (SELECT 1 FROM sales.documents cd WHERE cd.\"Id\" = {t}.\"DocumentId\" " +
                        "AND cd.\"CancelledAt\" IS NOT NULL)")
            .Summable("Quantity", "NetValue", "VatValue", "GrossValue")
            .Field("No", "Print.No", format: "N0")
            .Field("ProductName", "Sales.Order.Product")
            .Field("Description", "Sales.Line.Description")
            .Field("DiscountPercent", "Sales.Line.Discount", format: "N2")
            .Field("Quantity", "Common.Quantity", format: "N2")
            .Field("NetPrice", "Sales.Order.NetPrice", format: "N2")
            .Field("VatRate", "Sales.Order.VatRate", format: "N0")
            .Field("NetValue", "Sales.Line.NetValue", format: "N2")
            .Field("VatValue", "Sales.Line.VatValue", format: "N2")
            .Computed("GrossValue", "Sales.Line.GrossValue",
                "{t}.\"NetValue\" + {t}.\"VatValue\"", ListFieldType.Number, format: "N2")
            .Relation("Document", "sales.document", "DocumentId", "Sales.Document")
            .Relation("Product", "catalog.product", "ProductId", "Sales.Order.Product")
            .WithCustomFields()
            .LinkTo("ProductName", "Product");

        // Only the keys are passed here, so these calls must keep matching the entity keys used by
        // AddQueryEntity, notably "sales.document-line" and "sales.customer".
        services.AddExtensibleEntity("sales.document-line", "Sales.DocumentLine");
        services.AddExtensibleEntity("sales.order-line", "Sales.OrderLine");
        services.AddExtensibleEntity("sales.customer", "Sales.Customer");

        // Edytor klienta — strona detalu, pola w sekcjach.
        services.AddForm("sales.customer", "Sales.Customer.Edit", "sales.customer")
            .WithPage()
            .Section("general", "Forms.Section.General")
            .Field("Name", "Common.Name", FormEditor.Text, required: true, span: 2)
            .Field("TaxId", "Sales.Customer.TaxId")
            .Field("IsActive", "Common.Active", FormEditor.Checkbox)
            .Section("contact", "Forms.Section.Contact")
            .Field("Email", "Sales.Customer.Email", span: 2)
            .Field("DocumentsEmail", "Sales.Customer.DocumentsEmail", span: 2)
            .Section("address", "Forms.Section.Address")
            .Field("Street", "Sales.Customer.Street", span: 2)
            .Field("PostalCode", "Sales.Customer.PostalCode")
            .Field("City", "Sales.Customer.City")
            .Section("classification", "Sales.Customer.Section.Classification")
            .Field("Type", "Sales.Customer.Type", FormEditor.Select, required: true,
                options: EnumOptions<CustomerType>())
            .Field("IsRecipient", "Sales.Customer.IsRecipient", FormEditor.Checkbox, required: true)
            .Field("IsSupplier", "Sales.Customer.IsSupplier", FormEditor.Checkbox, required: true)
            .Field("IsOtherRole", "Sales.Customer.IsOtherRole", FormEditor.Checkbox, required: true)
            .Section("terms", "Sales.Customer.Section.Terms")
            .Field("GroupId", "Sales.CustomerGroup", FormEditor.Select, span: 2,
                optionsEndpoint: "api/sales/customer-groups/options")
            .Field("PaymentMethod", "Sales.Customer.PaymentMethod", FormEditor.Select, required: true,
                optionsEndpoint: PrileNix.Contracts.Dictionaries.DictionaryNames.OptionsEndpoint("payment-methods"))
            .Field("InheritPaymentMethod", "Sales.CustomerGroup.InheritPaymentMethod", FormEditor.Checkbox)
            .Field("PaymentTermDays", "Sales.Customer.PaymentTermDays", FormEditor.Number, required: true)
            .Field("InheritPaymentTermDays", "Sales.CustomerGroup.InheritPaymentTermDays", FormEditor.Checkbox)
            .Field("DiscountPercent", "Sales.Customer.DiscountPercent", FormEditor.Number)
            .Field("InheritDiscount", "Sales.CustomerGroup.InheritDiscount", FormEditor.Checkbox)
            .Field("CreditLimit", "Sales.Customer.CreditLimit", FormEditor.Number)
            .Field("Currency", "Sales.Customer.Currency", FormEditor.Select,
                optionsEndpoint: PrileNix.Contracts.Dictionaries.DictionaryNames.OptionsEndpoint("currencies"));

        // Group.Name reads through the Group relation declared on the customer entity. Without
        // that relation the column has nothing to resolve against.
        services.AddList("sales.customers", "sales.customer", "Sales.Customers",
                "sales.orders.view")
            .Column("Name")
            .Column("TaxId", 150)
            .Column("City", 160)
            .Column("Type", 120)
            .Column("IsRecipient", 110)
            .Column("IsSupplier", 110)
            .Column("Group.Name", 150)
            .Column("PaymentTermDays", 120)
            .Column("IsActive", 100)
            .SortBy("Name");

        // Customer.Name and Warehouse.Code resolve through the Customer and Warehouse relations of
        // the order entity, the latter pointing at the "inventory.warehouse" key. Require names
        // Currency, which is not among the columns, alongside Status, Number and ReservationState.
        services.AddList("sales.orders", "sales.order", "Sales.Orders", "sales.orders.view")
            .Column("Number", 150)
            .Column("Customer.Name")
            .Column("Warehouse.Code", 120)
            .Column("Status", 160)
            .Column("GrossTotal", 140)
            .Column("CreatedAt", 150)
            .Column("ReservationState", 150)
            .Column("ReservedUntil", 130)
            .SortBy("CreatedAt", desc: true)
            .Require("Status", "Number", "ReservationState", "Currency");

        // Rejestr faktur: filtry panelu 'products'/'categories' zawężają rejestr do
        // dokumentów z linią pasującego produktu / kategorii (wraz z podkategoriami).
        services.AddList("sales.documents", "sales.document", "Sales.Documents", "sales.orders.view")
            .Column("Number", 150)
            .Column("Type", 110)
            .Column("IsCorrection", 90)
            .Column("OrderNumber", 150)
            .Column("CustomerName")
            .Column("CustomerTaxId", 140)
            .Column("PointOfSaleCode", 110)
            .Column("IssuedAt", 150)
            .Column("NetTotal", 130)
            .Column("VatTotal", 110)
            .Column("GrossTotal", 140)
            .SortBy("IssuedAt", desc: true)
            .Require("Number", "PaymentRemaining", "Type", "ToKsef")
            .PanelFilter("products", "Sales.Panel.Products",
                "EXISTS (SELECT 1 FROM sales.document_lines pl WHERE pl.\"DocumentId\" = {t}.\"Id\" " +
                "AND pl.\"ProductId\" = ANY({0}))",
                "api/catalog/products/panel-choices", permissions: "catalog.products.view")
            .PanelFilter("categories", "Sales.Panel.Categories",
                "EXISTS (SELECT 1 FROM sales.document_lines cl JOIN catalog.product_categories cpc ON " +
                "cpc.\"ProductId\" = cl.\"ProductId\" JOIN catalog.categories cc ON cc.\"Id\" = cpc.\"CategoryId\" " +
                "JOIN catalog.categories cr ON cc.\"Path\" LIKE cr.\"Path\" || '%' " +
                "WHERE cl.\"DocumentId\" = {t}.\"Id\" AND cr.\"Id\" = ANY({0}))",
                "api/catalog/categories/panel-choices", permissions: "catalog.products.view")
            .PanelChoices("PointOfSaleCode", "PaymentMethod", "IssuedBy")
            .Panel("IssuedAt", "Customer.Name", "Type", "PointOfSaleCode", "PaymentMethod", "IssuedBy", "KsefStatus", "Unsettled",
                "#products", "#categories");

        // Built on the cancelled-document entity, whose base filter keeps only rows with
        // CancelledAt set. No totals are declared summable for it, and the newest cancellations
        // come first.
        services.AddList("sales.documents-cancelled", "sales.document-cancelled",
                "Sales.CancelledDocuments", "sales.orders.view")
            .Column("Number", 150)
            .Column("Type", 110)
            .Column("IssuedAt", 150)
            .Column("CustomerName")
            .Column("GrossTotal", 130)
            .Column("CancelledAt", 150)
            .Column("CancelledBy", 140)
            .Column("CancelReason")
            .SortBy("CancelledAt", desc: true);

        // Only non-cancelled syvario refunds appear here, because of the refund entity's base
        // filter.
        services.AddList("sales.documents-syvario-refunds", "sales.document-syvario-refund",
                "Sales.SyvarioRefunds", "sales.orders.view")
            .Column("Number", 170)
            .Column("IssuedAt", 150)
            .Column("CorrectedNumber", 170)
            .Column("CustomerName")
            .Column("PointOfSaleCode", 110)
            .Column("NetTotal", 130)
            .Column("VatTotal", 120)
            .Column("GrossTotal", 130)
            .SortBy("IssuedAt", desc: true);

        // Document.Customer.Name goes two relations deep: line to document through DocumentId,
        // then document to customer through CustomerId. The three SortBy calls are chained as
        // newest document, then document number descending, then line number ascending, so one
        // document's lines stay together in their own order. The categories panel filter above
        // matches subcategories by path prefix. A selected category with Path '/1/' matches a
        // product category whose Path is '/1/5/', because '/1/5/' LIKE '/1/' || '%'.
        services.AddList("sales.document-lines", "sales.document-line", "Sales.DocumentLines",
                "sales.orders.view")
            // Kolumny łączą pozycję z dokumentem i klientem.
            .Column("Document.Number", 150)
            .Column("Document.IssuedAt", 150)
            .Column("Document.Customer.Name")
            .Column("Document.Customer.City", 140)
            .Column("No", 70)
            .Column("ProductName")
            .Column("Quantity", 110)
            .Column("NetValue", 130)
            .Column("GrossValue", 130)
            .SortBy("Document.IssuedAt", desc: true)
            .SortBy("Document.Number", desc: true)
            .SortBy("No")
            .PageSize(50);
    }

    /// <summary>
    /// Shared by the tracked condition and the gross sum, so editing this list changes both.
    /// SyvarioRefund and AdvanceCorrection are not in it and never get a payment status. It is
    /// spliced straight after IN, so it must stay a parenthesised SQL list.
    /// </summary>
    private const string SettledTypes = "('Invoice', 'Receipt', 'Correction', 'ReceiptReturn')";

    /// <summary>
    /// Resolves a document to the document it belongs to. A correction with OriginalDocumentId = 7
    /// resolves to 7, and a document with no OriginalDocumentId resolves to its own Id. The gross
    /// and paid sums group a document with all of its corrections through this value.
    /// </summary>
    private const string RootDocumentId = "COALESCE({t}.\"OriginalDocumentId\", {t}.\"Id\")";

    /// <summary>
    /// Decides whether payment columns apply to a row at all. The row's own type must be in
    /// SettledTypes, and its root document must have PaymentsBySales set and no ArchiveSource. When
    /// it is false, every CASE built on it yields NULL.
    /// </summary>
    private const string PaymentsTrackedCondition =
        "{t}.\"Type\" IN " + SettledTypes + " AND EXISTS (SELECT 1 FROM \"sales\".\"documents\" r WHERE r.\"Id\" = " +
        RootDocumentId + " AND r.\"PaymentsBySales\" AND r.\"ArchiveSource\" IS NULL)";

    /// <summary>
    /// Sums GrossTotal over the root and every document whose OriginalDocumentId is the root,
    /// leaving out archived, cancelled and non-settled types. For example, an invoice of 100 with a
    /// correction of -20 gives 80. COALESCE turns an empty set into 0, so the arithmetic below
    /// never meets a NULL sum.
    /// </summary>
    private const string GrossSumExpression =
        "(SELECT COALESCE(SUM(c.\"GrossTotal\"), 0) FROM \"sales\".\"documents\" c WHERE (c.\"Id\" = " +
        RootDocumentId + " OR c.\"OriginalDocumentId\" = " + RootDocumentId +
        ") AND c.\"ArchiveSource\" IS NULL AND c.\"CancelledAt\" IS NULL AND c.\"Type\" IN " + SettledTypes + ")";

    /// <summary>
    /// Sums payment amounts booked on the root or any document pointing at it, counting only
    /// payments with no TransferredAt. No cancelled or archived filter is applied to the joined
    /// documents here. An empty set gives 0 through COALESCE.
    /// </summary>
    private const string PaidSumExpression =
        "(SELECT COALESCE(SUM(p.\"Amount\"), 0) FROM \"sales\".\"payments\" p JOIN \"sales\".\"documents\" c " +
        "ON c.\"Id\" = p.\"DocumentId\" WHERE (c.\"Id\" = " + RootDocumentId + " OR c.\"OriginalDocumentId\" = " +
        RootDocumentId + ") AND p.\"TransferredAt\" IS NULL)";

    /// <summary>
    /// Yields a boolean. An untracked row makes the CASE NULL, COALESCE maps that to 0, and 0 &gt;
    /// 0 is false. A tracked row with gross 80 and paid 79.999 rounds to 0.00 and also counts as
    /// settled, while paid 50 leaves 30 and counts as unsettled.
    /// </summary>
    private const string UnsettledExpression =
        "COALESCE(CASE WHEN " + PaymentsTrackedCondition + " THEN ROUND(" + GrossSumExpression + " - " +
        PaidSumExpression + ", 2) END, 0) > 0";

    /// <summary>
    /// Returns NULL for untracked rows rather than 0. The value is the same group-wide paid sum on
    /// the root and on each of its corrections.
    /// </summary>
    private const string PaidExpression =
        "CASE WHEN " + PaymentsTrackedCondition + " THEN ROUND(" + PaidSumExpression + ", 2) END";

    /// <summary>
    /// Gross minus paid over the document group, rounded to two places and NULL when untracked. It
    /// goes negative when more was paid than the group's gross, for example gross 80 and paid 100
    /// gives -20.
    /// </summary>
    private const string PaymentRemainingExpression =
        "CASE WHEN " + PaymentsTrackedCondition + " THEN ROUND(" + GrossSumExpression + " - " +
        PaidSumExpression + ", 2) END";

    /// <summary>
    /// The branch order decides the label. Gross 0 with paid 0 is 'None' before it can reach
    /// 'Paid', because both have a zero difference. Overpaid is tested in either sign: gross 100
    /// with paid 120, or gross -50 with paid -60 (difference 10). 'Overdue' needs a positive gross
    /// and a root DueDate before today, so an outstanding 100 past due is Overdue, otherwise it is
    /// Unpaid when paid is 0 or PartiallyPaid. The outer CASE has no ELSE, so untracked rows get
    /// NULL. Unlike the other payment expressions, the differences here are not rounded.
    /// </summary>
    private const string PaymentStatusExpression =
        "CASE WHEN " + PaymentsTrackedCondition + " THEN CASE" +
        " WHEN " + GrossSumExpression + " = 0 AND " + PaidSumExpression + " = 0 THEN 'None'" +
        " WHEN " + GrossSumExpression + " - " + PaidSumExpression + " = 0 THEN 'Paid'" +
        " WHEN (" + GrossSumExpression + " >= 0 AND " + GrossSumExpression + " - " + PaidSumExpression + " < 0)" +
        " OR (" + GrossSumExpression + " < 0 AND " + GrossSumExpression + " - " + PaidSumExpression + " > 0)" +
        " THEN 'Overpaid'" +
        " WHEN " + GrossSumExpression + " > 0 AND (SELECT r.\"DueDate\" FROM \"sales\".\"documents\" r WHERE r.\"Id\" = " +
        RootDocumentId + ") < CURRENT_DATE THEN 'Overdue'" +
        " WHEN " + PaidSumExpression + " = 0 THEN 'Unpaid'" +
        " ELSE 'PartiallyPaid' END END";

    /// <summary>
    /// Turns each name of the enum into an option whose value is the name and whose label key is
    /// "Enum.&lt;type name&gt;.&lt;name&gt;". For CustomerType each option gets a label key
    /// starting "Enum.CustomerType.", and the third argument is always null.
    /// </summary>
    private static List<FormOptionDto> EnumOptions<TEnum>() where TEnum : struct, Enum {
        // Enum.GetNames returns the names ordered by their underlying values, so the options
        // appear in that order, not alphabetically.
        return Enum.GetNames<TEnum>()
            .Select(n => new FormOptionDto(n, "Enum." + typeof(TEnum).Name + "." + n, null))
            .ToList();
    }
}
