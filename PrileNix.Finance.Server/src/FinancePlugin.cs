/*
 * Sets up the Finance server module in two steps. ConfigureServices adds the services, settings,
 * scheduled jobs, event handlers, document types, prints, list definitions and dashboard widgets
 * to the service collection. MapEndpoints then maps the HTTP routes, each of which resolves a
 * scoped service such as SettlementService, CashService, CostService or NoteService and requires a
 * permission name. Cash routes also build a CashAccess from the current user id and the
 * finance.cash.all permission claim, and hand it to CashService with the request. Several list
 * columns are raw PostgreSQL fragments over finance.settlements and finance.allocations, where {t}
 * stands for the row of the entity being listed.
 */
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Application;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Finance.Server.Printing;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server;

/// <summary>
/// Implements IServerPlugin through ConfigureServices and MapEndpoints. Apart from the
/// AdvanceDueSql constant it holds no state, so every route and registration depends only on what
/// the service collection resolves at request time.
/// </summary>
public sealed class FinancePlugin : IServerPlugin
{
    /// <summary>
    /// Feeds the AdvanceInvoiceDue date column of the order list. It takes the earliest deadline
    /// among the order's payment settlements that still need an advance invoice. A settlement
    /// counts only if it has no advance invoice yet, has a tax id or an invoice request, and still
    /// has money after its allocations with an operation are subtracted. It must also have no
    /// allocation without an operation but with a counterpart in its own issue month. The deadline
    /// is the 15th day of the month after the issue month: date_trunc gives the 1st, then one month
    /// and 14 days are added, so an issue on the 20th of March gives the 15th of April. If no
    /// settlement qualifies, MIN over no rows yields NULL and the column stays empty.
    /// </summary>
    private const string AdvanceDueSql = """
        (SELECT MIN((date_trunc('month', s."IssueDate") + interval '1 month 14 days')::date) FROM "finance"."settlements" s
         WHERE s."Source" = 'OrderPayment' AND s."SourceDocumentId" = {t}."Id" AND s."AdvanceInvoiceId" IS NULL
           AND (COALESCE(s."CustomerTaxId", '') <> '' OR s."InvoiceRequested")
           AND s."Amount" > (SELECT COALESCE(SUM(a."Amount"), 0) FROM "finance"."allocations" a WHERE a."SettlementId" = s."Id" AND a."OperationId" IS NOT NULL)
           AND NOT EXISTS (SELECT 1 FROM "finance"."allocations" a WHERE a."SettlementId" = s."Id" AND a."OperationId" IS NULL
               AND a."CounterpartId" IS NOT NULL AND date_trunc('month', a."Date") = date_trunc('month', s."IssueDate")))
        """;

    /// <summary>
    /// Registers everything the module needs. Where an interface is forwarded to a concrete scoped
    /// service, the concrete type is registered first and the factory asks for it, so both names
    /// resolve to one instance per scope. The sales.order extension sums, for each order-payment
    /// settlement, its Amount minus its allocations that carry an operation. ToPay repeats that SQL
    /// inside GREATEST against GrossTotal, so a change to one copy must be made in the other.
    /// Example: gross 1000, one payment of 600 with 100 refunded gives Paid 500 and ToPay 500. A
    /// payment of 1200 gives ToPay 0, not -200.
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;

        // The settlement ledger lives in one store for all of Finance.
        services.AddPluginDbContext<FinanceDbContext>();
        services.AddSettingsTables("finance.cost_categories");
        // Scoped, so the agent tool below and every settlement route get one instance per request
        // scope.
        services.AddScoped<SettlementService>();
        // Offers customer settlement lookup as an agent tool. The schema built by Schema declares
        // a single string property, customerId, and lists it as required. The handler lambda gets
        // its arguments, services and cancellation token through l, and the last argument passes
        // the finance.settlements.view permission name with the tool.
        services.AddAgentTool("unsettled_documents",
                              "Unsettled (open) receivables and payables of a customer: number, issue and due date, amount, "
                              + "what is left to pay, days overdue; with totals.",
                              AgentToolServiceCollectionExtensions.Schema(
                                  new { customerId = new { type = "string", description = "Id of the customer (find_customers)." } },
                                  "customerId"),
                              async l =>
                              {
                                  // RequiredId reads the customerId argument that the schema above
                                  // marks as required.
                                  var customerId = l.RequiredId("customerId");
                                  // Only rows whose Remaining is exactly zero are dropped, so a
                                  // nonzero balance of either sign stays in the result. Sorting by
                                  // DueDate puts the earliest deadline first in the documents
                                  // array.
                                  var unsettled = (await l.Service<SettlementService>()
                                          .GetForCustomerAsync(customerId, l.CancellationToken))
                                      .Where(s => s.Remaining != 0).OrderBy(s => s.DueDate).ToList();

                                  // Totals are grouped by settlement kind over the same filtered
                                  // rows. overdue adds up only rows with DaysOverdue above zero.
                                  // Example: two receivables with 300 left five days overdue and
                                  // 200 left not yet due give totalRemaining 500 and overdue 300.
                                  // With no open rows both arrays are empty. The link carries a
                                  // fixed label and the customer route built from the same id.
                                  return AgentToolResult.Of(
                                      new
                                      {
                                          documents = unsettled.Select(s => new
                                          {
                                              type = s.Kind.ToString(), number = s.Number, issueDate = s.IssueDate, dueDate = s.DueDate,
                                              amount = s.Amount, remaining = s.Remaining, daysOverdue = s.DaysOverdue, description = s.Description
                                          }),
                                          totals = unsettled.GroupBy(s => s.Kind)
                                              .Select(g => new { type = g.Key.ToString(), totalRemaining = g.Sum(s => s.Remaining), overdue = g.Where(s => s.DaysOverdue > 0).Sum(s => s.Remaining) })
                                      },
                                      [new AgentLink("Rozrachunki kontrahenta", $"sales/customers/{customerId}")]);
                              },
                              "finance.settlements.view");

        // Cash flow: cash books, the operations and their reports.
        services.AddScoped<CashService>();
        // CostService is registered as itself so that the ICostRegister forwarding below can
        // resolve this same scoped instance.
        services.AddScoped<CostService>();
        // Within one scope, code asking for ICostRegister and code asking for CostService share
        // one object, because the factory resolves the concrete registration instead of creating a
        // new one.
        services.AddScoped<ICostRegister>(sp => sp.GetRequiredService<CostService>());
        // These contract interfaces are each bound to one implementation with a scoped lifetime,
        // so state inside an implementation lasts no longer than the request or job scope that
        // resolved it.
        services.AddScoped<ICostVatRegister, CostVatRegister>();
        services.AddScoped<ICostPayments, CostPayments>();
        services.AddScoped<IDepositLedger, DepositLedger>();
        services.AddScoped<ISettlementImport, SettlementImport>();
        services.AddScoped<IOrderPayments, OrderPayments>();
        services.AddScoped<IOrderPaymentsInfo, OrderPaymentsInfo>();
        // ICashOperations is bound to CashOperations, a type of its own; it does not forward to
        // the CashService registered above.
        services.AddScoped<ICashOperations, CashOperations>();
        // The check-account job asks the VAT white list (setting Finance:WhiteListUrl); the
        // 20-second timeout replaces the 100-second default.
        services.AddHttpClient(WhiteListVerifier.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(20));
        // Singleton, so one verifier serves the whole process. It reaches the white list through
        // the named client configured just above, and the name constant ties the two together.
        services.AddSingleton<Domain.IBankAccountVerifier, WhiteListVerifier>();

        // The finance settings: the advance invoice reminders (how many days ahead, and who gets them)
        // and what date a document payment is posted with.
        services.AddPluginSettings("finance", "Menu.Finance")
                .Number("advance.remind_days", "Finance.Settings.AdvanceRemindDays", 5m, 0m, 20m)
                .Field("advance.notify_group", "Finance.Settings.AdvanceNotifyGroup", ParameterType.Dictionary,
                       optionsEndpoint: "api/finance/user-groups")
                .Field("payment.receivable_date", "Finance.Settings.ReceivableDate", ParameterType.Dictionary,
                       defaultValue: "today", options: PaymentDateOptions())
                .Field("payment.payable_date", "Finance.Settings.PayableDate", ParameterType.Dictionary,
                       defaultValue: "today", options: PaymentDateOptions());

        // Standard cron with five fields: minute 30 of hour 6, every day.
        services.AddScheduledJob<AdvanceInvoiceRemindersJob>("finance.advance-invoices", "Job.finance.advance-invoices", "30 6 * * *");
        services.AddScheduledJob<SalesPaymentsTakeoverJob>("finance.sales-payments", "Job.finance.sales-payments", "*/5 * * * *");

        // Registers the same six placeholders for each of the three keys. The display name is the
        // key with "Template." in front, so "finance.advance_invoice_due" becomes
        // "Template.finance.advance_invoice_due".
        foreach (var key in new[] { "finance.advance_invoice_due", "finance.advance_invoice_overdue", "finance.advance_invoice_month_end" })
            services.AddNotificationTemplate(key, $"Template.{key}", ["order", "customer", "amount", "received", "deadline", "link"]);

        // The option is offered on four sales document types and is on by default. Turning it off
        // per type is left to that type's settings.
        services.AddDocumentTypeOption("finance.creates_settlement", "Finance.Option.CreatesSettlement", defaultValue: true,
                                       documentTypes: ["sales.invoice", "sales.receipt", "sales.correction", "sales.receipt_return"]);
        // The module's own document types get the same option key through the fixed variant, so
        // the list of types here is separate from the sales list above.
        services.AddFixedDocumentTypeOption("finance.creates_settlement",
                                            "finance.settlement", "finance.cost", "finance.note.debit", "finance.note.credit");

        // The order, in the lists: what was paid for it (less refunds) and what is left to pay.
        services.ExtendQueryEntity("sales.order")
                .Summable("Paid", "ToPay")
                .Computed("Paid", "Finance.OrderPayment.Paid", """
                    (SELECT COALESCE(SUM(s."Amount" - (SELECT COALESCE(SUM(a."Amount"), 0) FROM "finance"."allocations" a WHERE a."SettlementId" = s."Id" AND a."OperationId" IS NOT NULL)), 0) FROM "finance"."settlements" s WHERE s."Source" = 'OrderPayment' AND s."SourceDocumentId" = {t}."Id")
                    """, ListFieldType.Number, permission: "finance.cash.view", format: "N2")
                .Computed("ToPay", "Finance.OrderPayment.ToPay", """
                    GREATEST({t}."GrossTotal" - (SELECT COALESCE(SUM(s."Amount" - (SELECT COALESCE(SUM(a."Amount"), 0) FROM "finance"."allocations" a WHERE a."SettlementId" = s."Id" AND a."OperationId" IS NOT NULL)), 0) FROM "finance"."settlements" s WHERE s."Source" = 'OrderPayment' AND s."SourceDocumentId" = {t}."Id"), 0)
                    """, ListFieldType.Number, permission: "finance.cash.view", format: "N2")
                .Computed("AdvanceInvoiceDue", "Finance.OrderPayment.AdvanceInvoiceDue", AdvanceDueSql,
                          ListFieldType.Date, permission: "finance.cash.view");

        // Finance and cost permissions are registered here. Note permissions are registered inside
        // AddNotes instead.
        services.AddPermissions(FinancePermissions.All);
        services.AddPermissions(CostPermissions.All);
        // These helpers run before the localization and validator scans below; each adds only
        // registrations, so their order among themselves does not matter to the container.
        AddCosts(services);
        AddNotes(services);
        AddCompensations(services);
        // Localization resources and validators are scanned from the assembly that contains
        // FinancePermissions. Help resources come from this plugin's own assembly, found through
        // GetType().
        services.AddLocalizationResources(typeof(FinancePermissions).Assembly);
        services.AddHelpResources(GetType().Assembly);
        // The request types checked by WithValidation on the routes below need their validators in
        // the scanned assembly to be found by this call.
        services.AddValidatorsFromAssembly(typeof(FinancePermissions).Assembly);

        // Issue and change events from Sales are handled as domain events. The order payments
        // event instead uses a post-commit handler, so by its registration name it runs after the
        // transaction is committed.
        services.AddDomainEventHandler<SalesDocumentIssuedEvent, SalesDocumentIssuedHandler>();
        services.AddDomainEventHandler<SalesDocumentChangedEvent, SalesDocumentChangedHandler>();
        services.AddPostCommitEventHandler<OrderPaymentsChangedEvent, OrderPaymentsAutomation>();
        // Declares the automation source with the field names its payload may fill: subject,
        // number, customer, tax id, paid, gross and amount still to pay.
        services.AddAutomationSource("finance.order.payments-changed", "Automation.finance.order.payments-changed",
                                     ["subject", "number", "customer", "customerTaxId", "paid", "gross", "toPay"]);
        // Sales asks this guard before editing a document. The implementation's name points at
        // documents that already have payments.
        services.AddScoped<ISalesDocumentEditGuard, PaidDocumentGuard>();

        // The cancel guard follows the same forwarding pattern as CostService: one scoped instance
        // answers both for itself and for ISalesDocumentCancelGuard.
        services.AddScoped<FinanceCancelGuard>();
        services.AddScoped<ISalesDocumentCancelGuard>(sp => sp.GetRequiredService<FinanceCancelGuard>());
        services.AddDomainEventHandler<SalesDocumentCancelledEvent, FinanceDocumentCancelledHandler>();
        // Unlike its neighbours this one is a singleton, living for the whole process rather than
        // one scope.
        services.AddSingleton<ISalesPaymentSupport, FinancePaymentSupport>();

        // Customer exposure, document payment source and document type scopes are contract
        // interfaces bound to Finance implementations, each resolved fresh per scope.
        services.AddScoped<ICustomerExposure, ReceivablesExposure>();
        services.AddScoped<IDocumentPaymentSource, FinanceDocumentPayments>();
        services.AddScoped<IDocumentTypeScopes, RegisterScopes>();

        // Manual settlement.
        services.AddDocumentType("finance.settlement", "Document.ManualSettlement", DocumentKind.Accounting, "RR");

        // Cash books, and the receipts and payments that go through them.
        services.AddDocumentType("finance.cash_in", "Document.CashIn", DocumentKind.Accounting, "KP", scoped: true);
        // Cash and bank document types pass scoped: true, while the manual settlement above does
        // not.
        services.AddDocumentType("finance.cash_out", "Document.CashOut", DocumentKind.Accounting, "KW", scoped: true);

        // Bank books with their incoming and outgoing operations.
        services.AddDocumentType("finance.bank_in", "Document.BankIn", DocumentKind.Accounting, "BP", scoped: true);
        // The bank types mirror the cash pair with their own keys and codes.
        services.AddDocumentType("finance.bank_out", "Document.BankOut", DocumentKind.Accounting, "BW", scoped: true);

        // The operation print and the cash report print both require finance.cash.view, the same
        // permission as the cash listing routes.
        services.AddPrintDefinition<OperationPrintProvider>("finance.operation", "Print.CashOperation",
                                                            permissions: "finance.cash.view");

        // The returned definition is kept so that columns can be added to the report.
        var reportDefinition = services.AddPrintDefinition<CashReportPrintProvider>(
            "finance.cash_report", "Print.CashReport", permissions: "finance.cash.view");

        // Both added columns are visible by default, since hiddenByDefault is false.
        reportDefinition.Column("partner", "Finance.Partner", hiddenByDefault: false);
        reportDefinition.Column("description", "Finance.Settlement.Description", hiddenByDefault: false);

        // Lists and widgets are added last, after the document types and services they describe.
        AddLists(services);
        AddWidgets(services);
    }

    /// <summary>
    /// Registers and settlements - the Finance lists.
    /// </summary>
    private static void AddLists(IServiceCollection services)
    {
        // Remaining is computed in SQL as Amount minus SettledAmount. DaysOverdue is the whole
        // number of days past DueDate, but only for rows whose Status is not Settled and whose due
        // date is already before today. Example: an open row due ten days ago gives 10. The same
        // row settled, or due today, gives 0. Subtracting one PostgreSQL date from another gives
        // an integer, so no rounding is involved.
        services.AddQueryEntity<FinanceDbContext, Domain.Settlement>("finance.settlement", "Finance.Settlement", "finance.settlements.view")
                .Summable("Amount", "SettledAmount", "Remaining")
                .Field("Number", "Common.Number")
                .Field("Kind", "Finance.Settlement.Kind")
                .Field("Source", "Finance.Settlement.Source")
                .Field("CustomerName", "Finance.Partner")
                .Field("CustomerTaxId", "Sales.Customer.TaxId")
                .Field("Description", "Finance.Settlement.Description")
                .Field("IssueDate", "Finance.Settlement.IssueDate", format: "d")
                .Field("DueDate", "Finance.Settlement.DueDate", format: "d")
                .Field("PaymentMethod", "Sales.Customer.PaymentMethod")
                .Field("SplitPayment", "Finance.Settlement.SplitPayment")
                .Field("Amount", "Finance.Settlement.Amount", format: "N2")
                .Field("SettledAmount", "Finance.Settlement.Settled", format: "N2")
                .Computed("Remaining", "Finance.Settlement.Remaining", """
                    {t}."Amount" - {t}."SettledAmount"
                    """, ListFieldType.Number, format: "N2")
                .Field("Currency", "Finance.Settlement.Currency")
                .Field("CurrencyAmount", "Finance.Settlement.CurrencyAmount", format: "N2")
                .Computed("CurrencyRemaining", "Finance.Settlement.CurrencyRemaining", """
                    {t}."CurrencyAmount" - {t}."CurrencySettled"
                    """, ListFieldType.Number, format: "N2")
                .Field("Status", "Common.Status")
                .Computed("DaysOverdue", "Finance.Settlement.DaysOverdue", """
                    CASE WHEN {t}."Status" <> 'Settled' AND {t}."DueDate" < CURRENT_DATE THEN CURRENT_DATE - {t}."DueDate" ELSE 0 END
                    """, ListFieldType.Number, format: "N0")
                .Field("CreatedAt", "Finance.Settlement.CreatedAt")
                .Field("CustomerId", "Finance.Partner")
                .Relation("Customer", "sales.customer", "CustomerId", "Finance.Partner")
                .Card("finance/settlements/{id}", titleFields: ["Number"])
                .LinkTo("CustomerName", "Customer");

        // Sorted by DueDate ascending, so the oldest deadlines come first. Require names Kind and
        // CustomerId, which are not visible columns, alongside the shown fields Number, Status and
        // Remaining.
        services.AddList("finance.settlements", "finance.settlement", "Finance.Settlements", "finance.settlements.view")
                .Column("Number", 150)
                .Column("Kind", 120)
                .Column("CustomerName")
                .Column("IssueDate", 120)
                .Column("DueDate", 120)
                .Column("Amount", 120)
                .Column("Remaining", 120)
                .Column("Status", 150)
                .Column("DaysOverdue", 110)
                .SortBy("DueDate", desc: false)
                .Require("Number", "Status", "Kind", "CustomerId", "Remaining")
                .PageSize(50);

        // Income and Expense use CASE with no ELSE, so the other direction yields NULL and adds
        // nothing when the column is summed. Example: an income of 100 and an expense of 40 give
        // Income 100, Expense 40 and Amount 140, since Amount sums both directions. Unallocated is
        // Amount minus AllocatedAmount.
        services.AddQueryEntity<FinanceDbContext, Domain.CashOperation>("finance.operation", "Finance.Operation", "finance.cash.view")
                .Summable("Amount", "Income", "Expense", "AllocatedAmount", "Unallocated")
                .Field("Number", "Common.Number")
                .Field("Date", "Common.Date", format: "d")
                .Field("Direction", "Finance.Operation.Direction")
                .Field("RegisterId", "Finance.Register")
                .Field("RegisterCode", "Finance.Register")
                .Field("RegisterType", "Finance.Register.Type")
                .Field("ReportId", "Finance.Report")
                .Field("CustomerName", "Finance.Partner")
                .Field("Description", "Finance.Settlement.Description")
                .Field("Amount", "Finance.Settlement.Amount", format: "N2")
                .Computed("Income", "Enum.CashDirection.Income", """
                    CASE WHEN {t}."Direction" = 'Income' THEN {t}."Amount" END
                    """, ListFieldType.Number, format: "N2")
                .Computed("Expense", "Enum.CashDirection.Expense", """
                    CASE WHEN {t}."Direction" = 'Expense' THEN {t}."Amount" END
                    """, ListFieldType.Number, format: "N2")
                .Field("AllocatedAmount", "Finance.Operation.Allocated", format: "N2")
                .Computed("Unallocated", "Finance.Operation.Unallocated", """
                    {t}."Amount" - {t}."AllocatedAmount"
                    """, ListFieldType.Number, format: "N2")
                .Field("CreatedAt", "Finance.Settlement.CreatedAt")
                .Relation("Customer", "sales.customer", "CustomerId", "Finance.Partner")
                .Card("finance/operations/{id}", titleFields: ["Number"])
                .LinkTo("CustomerName", "Customer");

        // Required fields include Direction, RegisterId and ReportId, none of which is a visible
        // column.
        services.AddList("finance.operations", "finance.operation", "Finance.Operations", "finance.cash.view")
                .Column("Date", 110)
                .Column("Number", 190)
                .Column("CustomerName")
                .Column("Description")
                .Column("Income", 120)
                .Column("Expense", 120)
                .Column("Unallocated", 120)
                .SortBy("Date")
                .Require("Number", "Direction", "RegisterId", "ReportId")
                .PageSize(50);
    }

    /// <summary>
    /// The operating costs: the document type, the search, the list and the dashboard entries.
    /// </summary>
    private static void AddCosts(IServiceCollection services)
    {
        // The cost document type is registered with the same positional arguments as notes and
        // compensations: null, default, false, true.
        services.AddDocumentType("finance.cost", "Document.Cost", DocumentKind.Accounting, "RK", null, default, false, true);
        // The cost search uses the finance.costs.view permission and passes 70 as its last
        // argument.
        services.AddSearchProvider<CostSearch>("finance.costs", "Finance.Costs",
                                               "finance.costs.view", 70);

        // Paid is the SettledAmount of the settlement the cost points to through SettlementId.
        // When SettlementId matches no row, SUM returns NULL and COALESCE turns it into 0.
        // VatPeriod is shown as month and year only.
        services.AddQueryEntity<FinanceDbContext, Domain.CostDocument>("finance.cost", "Finance.Cost", "finance.costs.view")
                .Summable("NetTotal", "VatTotal", "GrossTotal", "DeductibleVat", "CostAmount")
                .Field("Number", "Common.Number")
                .Field("SupplierNumber", "Finance.Cost.SupplierNumber")
                .Field("SupplierName", "Finance.Cost.Supplier")
                .Field("SupplierTaxId", "Sales.Customer.TaxId")
                .Field("IssueDate", "Finance.Cost.IssueDate", format: "d")
                .Field("ReceivedDate", "Finance.Cost.ReceivedDate", format: "d")
                .Field("VatPeriod", "Finance.Cost.VatPeriod", format: "MM.yyyy")
                .Field("DueDate", "Finance.Settlement.DueDate", format: "d")
                .Field("PointOfSaleName", "Finance.Cost.CostCentre")
                .Field("CategoryName", "Finance.Cost.Category")
                .Field("Description", "Finance.Settlement.Description")
                .Field("SplitPayment", "Finance.Cost.SplitPayment")
                .Field("NetTotal", "Sales.Order.NetTotal", format: "N2")
                .Field("VatTotal", "Sales.Document.VatTotal", format: "N2")
                .Field("GrossTotal", "Sales.Order.GrossTotal", format: "N2")
                .Field("DeductibleVat", "Finance.Cost.DeductibleVat", format: "N2")
                .Field("CostAmount", "Finance.Cost.CostAmount", format: "N2")
                .Computed("Paid", "Finance.Cost.Paid", """
                    (SELECT COALESCE(SUM(s."SettledAmount"), 0) FROM "finance"."settlements" s WHERE s."Id" = {t}."SettlementId")
                    """, ListFieldType.Number, format: "N2")
                .Field("KsefNumber", "Finance.Cost.KsefNumber")
                .Field("SupplierId", "Finance.Cost.Supplier")
                .Field("PointOfSaleId", "Finance.Cost.CostCentre")
                .Field("CategoryId", "Finance.Cost.Category")
                .Field("CreatedAt", "Finance.Settlement.CreatedAt")
                .Relation("Supplier", "sales.customer", "SupplierId", "Finance.Cost.Supplier")
                .Card("finance/costs/{id}", titleFields: ["Number"])
                .LinkTo("SupplierName", "Supplier");

        // Requires the id fields behind the supplier, cost centre and category columns, along with
        // GrossTotal.
        services.AddList("finance.costs", "finance.cost", "Finance.Costs", "finance.costs.view")
                .Column("Number", 140)
                .Column("SupplierNumber", 150)
                .Column("SupplierName")
                .Column("IssueDate", 110)
                .Column("VatPeriod", 100)
                .Column("CategoryName", 140)
                .Column("PointOfSaleName", 150)
                .Column("NetTotal", 110)
                .Column("DeductibleVat", 110)
                .Column("GrossTotal", 110)
                .Column("Paid", 110)
                .SortBy("IssueDate")
                .Require("Number", "SupplierId", "PointOfSaleId", "CategoryId", "GrossTotal")
                .PageSize(50);

        // The shortcut needs finance.costs.manage and finance.costs.view and points at the
        // finance/costs route.
        services.AddDashboardShortcut("Finance.Cost.New", "finance/costs",
                                      "finance.cost.new", "finance.costs.manage", "finance.costs.view",
                                      "e-icons e-sum", "finance.cost");

        // The "by" parameter defaults to "category". Its only other option is "centre", so the
        // widget groups costs by one of these two.
        services.AddDashboardWidget("finance.costs", "Widget.Costs", "finance.costs.view")
                .Description("Widget.Costs.Description")
                .Size(4, 3, 3, 2)
                .Parameter("by", "Widget.Costs.By", ParameterType.Dictionary, "category",
                           [new FormOptionDto("category", "Finance.Cost.Category"), new FormOptionDto("centre", "Finance.Cost.CostCentre")]);
    }

    /// <summary>
    /// The accounting notes - the debit note and the credit note.
    /// </summary>
    private static void AddNotes(IServiceCollection services)
    {
        // Note permissions are added here rather than with the finance and cost permissions in
        // ConfigureServices; both end up in the same collection.
        services.AddPermissions(NotePermissions.All);

        // The debit and credit shortcuts share the finance/notes route and differ by their
        // document type key and icon.
        services.AddDashboardShortcut("Finance.Note.New.Debit", "finance/notes",
                                      "finance.note.debit", "finance.notes.manage", "finance.notes.view",
                                      "e-icons e-plus", "finance.note.debit");

        services.AddDashboardShortcut("Finance.Note.New.Credit", "finance/notes",
                                      "finance.note.credit", "finance.notes.manage", "finance.notes.view",
                                      "e-icons e-undo", "finance.note.credit");
        // Same forwarding pattern: IAccountingNotes resolves to the scoped NoteService instance of
        // the current scope.
        services.AddScoped<NoteService>();
        services.AddScoped<IAccountingNotes>(sp => sp.GetRequiredService<NoteService>());

        // Debit and credit notes are two document types with their own codes. They share one print
        // key, one e-mail template and one query entity below.
        services.AddDocumentType("finance.note.debit", "Document.DebitNote", DocumentKind.Accounting, "NO", null, default, false, true);
        services.AddDocumentType("finance.note.credit", "Document.CreditNote", DocumentKind.Accounting, "NU", null, default, false, true);

        // One print definition serves both note kinds under the key finance.note.
        services.AddPrintDefinition<AccountingNotePrintProvider>("finance.note", "Print.AccountingNote", permissions: "finance.notes.view");

        // The e-mail template uses the same view permission as the note print.
        services.AddEmailTemplate<NoteEmailTemplate>("finance.note", "finance.notes.view");

        // Paid repeats the cost SQL: the SettledAmount of the note's own settlement, or 0 when
        // none matches.
        services.AddQueryEntity<FinanceDbContext, Domain.AccountingNote>("finance.note", "Finance.Note", "finance.notes.view")
                .Summable("Total")
                .Field("Number", "Common.Number")
                .Field("Kind", "Finance.Note.Kind")
                .Field("CustomerName", "Finance.Partner")
                .Field("CustomerTaxId", "Sales.Customer.TaxId")
                .Field("Title", "Finance.Note.Title")
                .Field("IssueDate", "Finance.Note.IssueDate", format: "d")
                .Field("DueDate", "Finance.Settlement.DueDate", format: "d")
                .Field("Total", "Finance.Note.Total", format: "N2")
                .Computed("Paid", "Finance.Cost.Paid", """
                    (SELECT COALESCE(SUM(s."SettledAmount"), 0) FROM "finance"."settlements" s WHERE s."Id" = {t}."SettlementId")
                    """, ListFieldType.Number, format: "N2")
                .Field("SourceNumber", "Finance.Note.SourceNumber")
                .Field("CustomerId", "Finance.Partner")
                .Field("CreatedAt", "Finance.Settlement.CreatedAt")
                .Field("CreatedBy", "Finance.Note.CreatedBy")
                .Relation("Customer", "sales.customer", "CustomerId", "Finance.Partner")
                .Card("finance/notes/{id}", titleFields: ["Number"])
                .LinkTo("CustomerName", "Customer");

        // Kind is a visible column and also required, so it is always loaded for each row.
        services.AddList("finance.notes", "finance.note", "Finance.Notes", "finance.notes.view")
                .Column("Number", 150)
                .Column("Kind", 140)
                .Column("CustomerName")
                .Column("Title")
                .Column("IssueDate", 110)
                .Column("DueDate", 110)
                .Column("Total", 110)
                .Column("Paid", 110)
                .SortBy("IssueDate")
                .Require("Number", "CustomerId", "Kind")
                .PageSize(50);
    }

    /// <summary>
    /// Compensation of debits against credits of the same customer.
    /// </summary>
    private static void AddCompensations(IServiceCollection services)
    {
        // Compensations get a document type, print and e-mail template, but no permissions of
        // their own; every registration here uses the settlement permissions.
        services.AddDocumentType("finance.compensation", "Document.Compensation", DocumentKind.Accounting, "KOM", null, default, false, true);

        // Printing a compensation needs only finance.settlements.view.
        services.AddPrintDefinition<CompensationPrintProvider>("finance.compensation", "Print.Compensation", permissions: "finance.settlements.view");

        services.AddEmailTemplate<CompensationEmailTemplate>("finance.compensation", "finance.settlements.view");

        // The query entity exposes both when and by whom a compensation was withdrawn, next to
        // when and by whom it was created.
        services.AddQueryEntity<FinanceDbContext, Domain.Compensation>("finance.compensation", "Finance.Compensation", "finance.settlements.view")
                .Summable("Total")
                .Field("Number", "Common.Number")
                .Field("Date", "Common.Date", format: "d")
                .Field("CustomerName", "Finance.Partner")
                .Field("CustomerTaxId", "Sales.Customer.TaxId")
                .Field("Total", "Finance.Compensation.Total", format: "N2")
                .Field("Status", "Finance.Compensation.Status")
                .Field("CustomerId", "Finance.Partner")
                .Field("CreatedAt", "Finance.Settlement.CreatedAt")
                .Field("CreatedBy", "Finance.Note.CreatedBy")
                .Field("WithdrawnAt", "Finance.Compensation.WithdrawnAt")
                .Field("WithdrawnBy", "Finance.Compensation.WithdrawnBy")
                .Relation("Customer", "sales.customer", "CustomerId", "Finance.Partner")
                .Card("finance/compensations/{id}", titleFields: ["Number"])
                .LinkTo("CustomerName", "Customer");

        // Sorted by Date and requiring Status, so the withdrawn state is always loaded.
        services.AddList("finance.compensations", "finance.compensation", "Finance.Compensations", "finance.settlements.view")
                .Column("Number", 150)
                .Column("Date", 110)
                .Column("CustomerName")
                .Column("Total", 120)
                .Column("Status", 120)
                .Column("CreatedBy", 140)
                .SortBy("Date")
                .Require("Number", "CustomerId", "Status")
                .PageSize(50);
    }

    /// <summary>
    /// The balance widgets of the Finance home page.
    /// </summary>
    private static void AddWidgets(IServiceCollection services)
    {
        // Builds one option per SettlementKind name, with its label key formed as
        // "Enum.SettlementKind." plus that name.
        var kindOptions = Enum.GetNames<SettlementKind>()
                               .Select(n => new FormOptionDto(n, "Enum.SettlementKind." + n)).ToList();

        // The default "Receivable" is a plain string, so it selects an option only when it equals
        // a SettlementKind name.
        services.AddDashboardWidget("finance.aging", "Widget.Aging", "finance.settlements.view")
                .Description("Widget.Aging.Description")
                .Size(6, 3, 4, 2)
                .Parameter("kind", "Finance.Settlement.Kind", ParameterType.Dictionary, "Receivable", kindOptions)
                .InFactoryDashboard(6, 4);

        // The default top of "5" matches the /stats/debtors route, which also uses 5 when top is
        // omitted.
        services.AddDashboardWidget("finance.debtors", "Widget.Debtors", "finance.settlements.view")
                .Description("Widget.Debtors.Description")
                .Size(4, 3, 3, 2)
                .Parameter("top", "Widget.Param.Top", ParameterType.Number, "5", null)
                .InFactoryDashboard(6, 10);

        // "All" is placed first and is not a RegisterType name. It stands for no filter by type.
        var typeOptions = new List<FormOptionDto>
        {
            new("All", "Finance.Register.AllTypes")
        };
        // The RegisterType names are appended after "All", with their label keys formed the same
        // way as the kind options.
        typeOptions.AddRange(Enum.GetNames<RegisterType>()
                                 .Select(n => new FormOptionDto(n, "Enum.RegisterType." + n)));

        // The widget's type parameter defaults to "All" and is placed at position 9, 0 of the
        // factory dashboard.
        services.AddDashboardWidget("finance.balances", "Widget.Balances", "finance.cash.view")
                .Description("Widget.Balances.Description")
                .Size(4, 3, 3, 2)
                .Parameter("type", "Finance.Register.Type", ParameterType.Dictionary, "All", typeOptions)
                .InFactoryDashboard(9, 0);
    }

    /// <summary>
    /// Maps all routes relative to the builder it is given. Costs and notes get their groups here,
    /// while the other helpers create their groups or map at the root themselves.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // Cost routes go under /costs; the literal segments such as /categories do not clash with
        // /{id:guid} because of the guid constraint.
        var costs = endpoints.MapGroup("/costs");
        MapCosts(costs);

        var notes = endpoints.MapGroup("/notes");
        MapNotes(notes);
        // Settlements, cash and order payments are mapped directly on the given builder and add
        // their own prefixes.
        MapSettlements(endpoints);
        MapCash(endpoints);
        MapOrderPayments(endpoints);
    }

    private static void MapSettlements(IEndpointRouteBuilder endpoints)
    {
        // Every settlement route uses the scoped SettlementService. Read routes require
        // finance.settlements.view and changing routes require finance.settlements.manage.
        var settlements = endpoints.MapGroup("/settlements");

        settlements.MapGet("/{id:guid}", async (Guid id, SettlementService service, CancellationToken ct) =>
            await service.GetAsync(id, ct))
            .RequirePermission("finance.settlements.view");

        // Returns 404 when no settlement belongs to the given source document, and 200 with the
        // row otherwise.
        settlements.MapGet("/source/{documentId:guid}", async (Guid documentId, SettlementService service, CancellationToken ct) =>
        {
            var row = await service.FindBySourceAsync(documentId, ct);
            return row is not null ? Results.Ok(row) : Results.NotFound();
        }).RequirePermission("finance.settlements.view");

        settlements.MapGet("/customer/{customerId:guid}", async (Guid customerId, SettlementService service, CancellationToken ct) =>
            await service.GetForCustomerAsync(customerId, ct))
            .RequirePermission("finance.settlements.view");

        // A missing kind or scope falls back to the enum's default value, which is the member
        // equal to zero. customerId stays null when absent and is passed after the token.
        settlements.MapGet("/summary", async (SettlementKind? kind, SettlementScope? scope, Guid? customerId,
                                              SettlementService service, CancellationToken ct) =>
            await service.SummaryAsync(kind ?? default, scope ?? default, ct, customerId))
            .RequirePermission("finance.settlements.view");

        // Creation answers 200 with the new id wrapped in CreatedResponse, not 201 with a
        // location. The other create routes in this class do the same.
        settlements.MapPost("/", async (SaveSettlementRequest request, SettlementService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
            .RequirePermission("finance.settlements.manage");

        settlements.MapPut("/{id:guid}", async (Guid id, SaveSettlementRequest request, SettlementService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("finance.settlements.manage");

        settlements.MapDelete("/{id:guid}", async (Guid id, SettlementService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.settlements.manage");

        // Both compensate routes pass the request straight through and return whatever the service
        // returns.
        settlements.MapPost("/compensate-many", async (CompensateManyRequest request, SettlementService service, CancellationToken ct) =>
            await service.CompensateManyAsync(request, ct))
            .RequirePermission("finance.settlements.manage");

        settlements.MapPost("/compensate", async (CompensationRequest request, SettlementService service, CancellationToken ct) =>
            await service.CompensateAsync(request, ct))
            .RequirePermission("finance.settlements.manage");

        // Compensations get their own /compensations group, separate from /settlements.
        var compensations = endpoints.MapGroup("/compensations");

        compensations.MapGet("/{id:guid}", async (Guid id, SettlementService service, CancellationToken ct) =>
            await service.GetCompensationAsync(id, ct))
            .RequirePermission("finance.settlements.view");

        compensations.MapPost("/{id:guid}/withdraw", async (Guid id, SettlementService service, CancellationToken ct) =>
        {
            await service.WithdrawCompensationAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.settlements.manage");

        // The delete preview is a GET behind the manage permission. The real delete is a POST
        // carrying a DeleteRequest body.
        compensations.MapGet("/{id:guid}/delete-preview", async (Guid id, SettlementService service, CancellationToken ct) =>
            await service.PreviewCompensationDeleteAsync(id, ct))
            .RequirePermission("finance.settlements.manage");

        compensations.MapPost("/{id:guid}/delete", async (Guid id, DeleteRequest request, SettlementService service, CancellationToken ct) =>
            await service.DeleteCompensationAsync(id, request, ct))
            .RequirePermission("finance.settlements.manage");

        // This root /allocations route undoes an allocation through SettlementService without a
        // cash access context. The /cash/allocations route further down does the same through
        // CashService and does pass one.
        endpoints.MapDelete("/allocations/{id:guid}", async (Guid id, SettlementService service, CancellationToken ct) =>
        {
            await service.UndoAllocationAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.settlements.manage");

        // The permission is set on the group, so both stats routes inherit it without their own
        // RequirePermission.
        var stats = endpoints.MapGroup("/stats").RequirePermission("finance.settlements.view");

        stats.MapGet("/aging", async (SettlementKind? kind, Guid? customerId, SettlementService service, CancellationToken ct) =>
            await service.AgingAsync(kind ?? default, customerId, ct));

        // top defaults to 5 when the query string omits it.
        stats.MapGet("/debtors", async (int? top, SettlementService service, CancellationToken ct) =>
            await service.DebtorsAsync(top ?? 5, ct));
    }

    private static void MapCash(IEndpointRouteBuilder endpoints)
    {
        // All register administration routes, reads included, require finance.registers.manage.
        var registers = endpoints.MapGroup("/registers");

        registers.MapGet("/", async (CashService service, CancellationToken ct) => await service.GetRegistersAsync(ct))
                 .RequirePermission("finance.registers.manage");

        registers.MapGet("/choices", async (CashService service, CancellationToken ct) => await service.GetChoicesAsync(ct))
                 .RequirePermission("finance.registers.manage");

        // Create and update run WithValidation on SaveRegisterRequest before the service is
        // called.
        registers.MapPost("/", async (SaveRegisterRequest request, CashService service, CancellationToken ct) =>
                 Results.Ok(new CreatedResponse(await service.CreateRegisterAsync(request, ct))))
                 .WithValidation<SaveRegisterRequest>()
                 .RequirePermission("finance.registers.manage");

        registers.MapPut("/{id:guid}", async (Guid id, SaveRegisterRequest request, CashService service, CancellationToken ct) =>
        {
            await service.UpdateRegisterAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveRegisterRequest>().RequirePermission("finance.registers.manage");

        // Every /cash route that works on books, reports or allocations passes Access(principal,
        // user), so the service knows the caller's id and whether they may reach other users' cash
        // books.
        var endpoint = endpoints.MapGroup("/cash");

        // type is optional; a missing value binds as null and is passed on as null.
        endpoint.MapGet("/registers", async (RegisterType? type, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.GetStatesAsync(type, Access(principal, user), ct))
            .RequirePermission("finance.cash.view");

        endpoint.MapGet("/registers/{id:guid}/reports", async (Guid id, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.GetReportsAsync(id, Access(principal, user), ct))
            .RequirePermission("finance.cash.view");

        endpoint.MapGet("/balances", async (RegisterType? type, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.BalancesAsync(type, Access(principal, user), ct))
            .RequirePermission("finance.cash.view");

        // Opening, closing and reopening a report need finance.cash.close rather than
        // finance.cash.operate.
        endpoint.MapPost("/registers/{id:guid}/reports", async (Guid id, OpenReportRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.OpenReportAsync(id, request, Access(principal, user), ct))))
            .RequirePermission("finance.cash.close");

        endpoint.MapPost("/reports/{id:guid}/close", async (Guid id, CloseReportRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.CloseReportAsync(id, request, Access(principal, user), ct);
            return Results.NoContent();
        }).RequirePermission("finance.cash.close");

        endpoint.MapPost("/reports/{id:guid}/reopen", async (Guid id, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.ReopenReportAsync(id, Access(principal, user), ct);
            return Results.NoContent();
        }).RequirePermission("finance.cash.close");

        // settlements is a comma-separated list of ids. RemoveEmptyEntries drops the empty piece
        // left by a trailing comma, so "a,b," gives two ids. Guid.Parse throws on a piece that is
        // not a guid. type is not nullable, so the query must supply it.
        endpoint.MapGet("/payment-proposal", async (string settlements, RegisterType type, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.ProposePaymentAsync(settlements.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                          .Select(Guid.Parse).ToList(), type, Access(principal, user), ct))
            .RequirePermission("finance.cash.operate");

        // The preview and the real settle-many share the same request type and validator. Only the
        // preview is marked WithoutTransaction.
        endpoint.MapPost("/settle-many/preview", async (SettleManyRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.PreviewSettleManyAsync(request, Access(principal, user), ct))
            .WithValidation<SettleManyRequest>()
            .WithoutTransaction()
            .RequirePermission("finance.cash.operate");

        endpoint.MapPost("/settle-many", async (SettleManyRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            await service.SettleManyAsync(request, Access(principal, user), ct))
            .WithValidation<SettleManyRequest>()
            .RequirePermission("finance.cash.operate");

        // Reading one operation takes no Access context, unlike the other operation routes.
        endpoint.MapGet("/operations/{id:guid}", async (Guid id, CashService service, CancellationToken ct) =>
            await service.GetOperationAsync(id, ct))
            .RequirePermission("finance.cash.view");

        endpoint.MapPost("/operations", async (SaveOperationRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.AddOperationAsync(request, Access(principal, user), ct))))
            .WithValidation<SaveOperationRequest>()
            .RequirePermission("finance.cash.operate");

        // The lambda is not async and returns the service's task directly. Like the preview, it is
        // marked WithoutTransaction.
        endpoint.MapPost("/operations/check-account", (CheckAccountRequest request, CashService service, CancellationToken ct)
            => service.CheckAccountAsync(request, ct))
            .WithoutTransaction()
            .RequirePermission("finance.cash.operate");

        // The body is a list of allocations for the operation in the route. The route answers 204
        // once SettleAsync has finished.
        endpoint.MapPost("/operations/{id:guid}/allocations", async (Guid id, List<AllocationRequest> request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.SettleAsync(id, request, Access(principal, user), ct);
            return Results.NoContent();
        }).RequirePermission("finance.cash.operate");

        // Updating and deleting an operation require finance.cash.edit; adding and allocating
        // require finance.cash.operate.
        endpoint.MapPut("/operations/{id:guid}", async (Guid id, UpdateOperationRequest request, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.UpdateOperationAsync(id, request, Access(principal, user), ct);
            return Results.NoContent();
        }).WithValidation<UpdateOperationRequest>().RequirePermission("finance.cash.edit");

        endpoint.MapDelete("/operations/{id:guid}", async (Guid id, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.DeleteOperationAsync(id, Access(principal, user), ct);
            return Results.NoContent();
        }).RequirePermission("finance.cash.edit");

        // Under the /cash prefix this route is /cash/allocations/{id}, so it does not clash with
        // the root /allocations route above.
        endpoint.MapDelete("/allocations/{id:guid}", async (Guid id, ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
        {
            await service.UndoAllocationAsync(id, Access(principal, user), ct);
            return Results.NoContent();
        }).RequirePermission("finance.cash.operate");
    }

    /// <summary>
    /// The operating costs.
    /// </summary>
    private static void MapCosts(RouteGroupBuilder costs)
    {
        // Reading categories needs only view rights; saving them needs finance.costs.manage.
        costs.MapGet("/categories", async (CostService service, CancellationToken ct) => await service.CategoriesAsync(ct))
             .RequirePermission("finance.costs.view");

        // POST and PUT share SaveCategoryAsync. POST passes null for the id and returns the result
        // inside CreatedResponse, while PUT passes the route id and answers 204.
        costs.MapPost("/categories", async (SaveCostCategoryRequest request, CostService service, CancellationToken ct) =>
             Results.Ok(new CreatedResponse(await service.SaveCategoryAsync(null, request, ct))))
             .WithValidation<SaveCostCategoryRequest>()
             .RequirePermission("finance.costs.manage");

        costs.MapPut("/categories/{id:guid}", async (Guid id, SaveCostCategoryRequest request, CostService service, CancellationToken ct) =>
        {
            await service.SaveCategoryAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveCostCategoryRequest>().RequirePermission("finance.costs.manage");

        // Cost centre comes from Sales; the category list is only our own.
        costs.MapGet("/choices", async (CostService service, IPointOfSaleDirectory points, CancellationToken ct) =>
        {
            // Cost centres are ordered by Code and mapped with their IsActive flag. Inactive ones
            // are kept in the list, not filtered out.
            var centres = (await points.GetAllAsync(ct))
                .OrderBy(p => p.Code).Select(p => new CostCentreDto(p.Id, p.Code, p.Name, p.IsActive)).ToList();
            var categories = await service.CategoriesAsync(ct);
            return new CostChoicesDto(centres, categories);
        }).RequirePermission("finance.costs.view");

        // day is optional and passed through as null when the query string omits it.
        costs.MapGet("/summary", async (DateOnly? day, CostService service, CancellationToken ct) =>
            await service.SummaryAsync(day, ct))
            .RequirePermission("finance.costs.view");

        // The preview and the real change share one request type and validator. Both require
        // finance.costs.manage.
        costs.MapPost("/change-many/preview", async (ChangeCostsRequest request, CostService service, CancellationToken ct) =>
            await service.PreviewChangeAsync(request, ct))
            .WithValidation<ChangeCostsRequest>()
            .RequirePermission("finance.costs.manage");

        costs.MapPost("/change-many", async (ChangeCostsRequest request, CostService service, CancellationToken ct) =>
            await service.ChangeManyAsync(request, ct))
            .WithValidation<ChangeCostsRequest>()
            .RequirePermission("finance.costs.manage");

        // The settlement of each cost, with what has been paid of it.
        costs.MapPost("/settlements", async (List<Guid> ids, CostService service, CancellationToken ct) =>
            await service.SettlementsOfAsync(ids, ct))
            .RequirePermission("finance.costs.view");

        // Sits after the literal routes; the guid constraint keeps /summary and the others from
        // binding here.
        costs.MapGet("/{id:guid}", async (Guid id, CostService service, CancellationToken ct) =>
            await service.GetAsync(id, ct))
            .RequirePermission("finance.costs.view");

        costs.MapPost("/", async (SaveCostDocumentRequest request, CostService service, CancellationToken ct) =>
             Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
             .WithValidation<SaveCostDocumentRequest>()
             .RequirePermission("finance.costs.manage");

        costs.MapPut("/{id:guid}", async (Guid id, SaveCostDocumentRequest request, CostService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveCostDocumentRequest>().RequirePermission("finance.costs.manage");

        costs.MapDelete("/{id:guid}", async (Guid id, CostService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.costs.manage");

        // Streams the attachment back as a file with the content type and file name from the
        // service.
        costs.MapGet("/{id:guid}/attachment", async (Guid id, CostService service, CancellationToken ct) =>
        {
            var file = await service.AttachmentAsync(id, ct);
            return Results.File(file.Content, file.ContentType, file.FileName);
        }).RequirePermission("finance.costs.view");

        // Uploading, replacing and deleting the attachment require finance.costs.manage; reading
        // it requires only view.
        costs.MapPut("/{id:guid}/attachment", async (Guid id, UploadCostAttachmentRequest request, CostService service, CancellationToken ct) =>
        {
            await service.SetAttachmentAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("finance.costs.manage");

        costs.MapDelete("/{id:guid}/attachment", async (Guid id, CostService service, CancellationToken ct) =>
        {
            await service.DeleteAttachmentAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.costs.manage");
    }

    /// <summary>
    /// The accounting notes.
    /// </summary>
    private static void MapNotes(RouteGroupBuilder notes)
    {
        // Note routes mirror the cost document routes: get, create with CreatedResponse, update
        // and delete, with validation on create and update.
        notes.MapGet("/{id:guid}", async (Guid id, NoteService service, CancellationToken ct) =>
            await service.GetAsync(id, ct))
            .RequirePermission("finance.notes.view");

        notes.MapPost("/", async (SaveAccountingNoteRequest request, NoteService service, CancellationToken ct) =>
             Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
             .WithValidation<SaveAccountingNoteRequest>()
             .RequirePermission("finance.notes.manage");

        notes.MapPut("/{id:guid}", async (Guid id, SaveAccountingNoteRequest request, NoteService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveAccountingNoteRequest>().RequirePermission("finance.notes.manage");

        notes.MapDelete("/{id:guid}", async (Guid id, NoteService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("finance.notes.manage");
    }

    /// <summary>
    /// What was paid for an order: the payments taken for it, their refunds and the advance
    /// invoices issued from them.
    /// </summary>
    private static void MapOrderPayments(IEndpointRouteBuilder endpoints)
    {
        // Serves the options of the advance.notify_group setting, converting each group's Guid id
        // to a string. It is guarded by the plugin settings permission rather than a finance one.
        endpoints.MapGet("/user-groups", async (IUserDirectory directory, CancellationToken ct) =>
                 (await directory.GetGroupsAsync(ct)).Select(g => new FormOptionDto(g.Id.ToString(), g.Name)).ToList())
                 .RequirePermission("core.plugins.settings");

        // The active registers to choose from, ordered by code.
        endpoints.MapGet("/register-options", async (FinanceDbContext db, CancellationToken ct) =>
                 (await db.Registers.Where(r => r.IsActive).OrderBy(r => r.Code)
                          .Select(r => new { r.Id, r.Code, r.Name })
                          .ToListAsync(ct))
                     .Select(r => new FormOptionDto(r.Id.ToString(), r.Code + " – " + r.Name)).ToList())
                 .RequirePermission("core.plugins.settings");

        // Reading an order's payments needs finance.cash.view. Receiving and refunding payments
        // need finance.cash.operate and pass the Access context.
        endpoints.MapGet("/orders/{orderId:guid}/payments", async (Guid orderId, CashService service, CancellationToken ct) =>
                 await service.OrderPaymentsAsync(orderId, ct))
                 .RequirePermission("finance.cash.view");

        endpoints.MapPost("/orders/{orderId:guid}/payments", async (Guid orderId, ReceiveOrderPaymentRequest request,
                    ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) =>
                 Results.Ok(new CreatedResponse(await service.ReceiveOrderPaymentAsync(orderId, request, Access(principal, user), ct))))
                 .WithValidation<ReceiveOrderPaymentRequest>()
                 .WithoutTransaction()
                 .RequirePermission("finance.cash.operate");

        // The advance invoice preview and issue require the sales permission
        // sales.documents.issue, not a finance one. Neither takes an Access context.
        endpoints.MapGet("/order-payments/{payableId:guid}/advance-invoice", async (Guid payableId, CashService service, CancellationToken ct)
            => await service.AdvancePreviewAsync(payableId, ct))
                 .RequirePermission("sales.documents.issue");

        // Issuing is marked WithoutTransaction and, unlike receipt and refund, has no
        // WithValidation on its request.
        endpoints.MapPost("/order-payments/{payableId:guid}/advance-invoice", async (Guid payableId, IssueAdvanceInvoiceRequest request,
                    CashService service, CancellationToken ct) => await service.IssueAdvanceInvoiceAsync(payableId, request, ct))
                 .WithoutTransaction()
                 .RequirePermission("sales.documents.issue");

        // The refund is keyed by the payment settlement id from the route, like the advance
        // invoice routes, and passes the caller's cash access.
        endpoints.MapPost("/order-payments/{payableId:guid}/refund", async (Guid payableId, RefundOrderPaymentRequest request,
                    ClaimsPrincipal principal, ICurrentUser user, CashService service, CancellationToken ct) => await service.RefundOrderPaymentAsync(payableId, request, Access(principal, user), ct))
                 .WithValidation<RefundOrderPaymentRequest>()
                 .WithoutTransaction()
                 .RequirePermission("finance.cash.operate");
    }

    /// <summary>
    /// What date a document payment is posted with: the issue date of the document,
    /// its due date or today.
    /// </summary>
    private static List<FormOptionDto> PaymentDateOptions() =>
    [
        new("issue", "Finance.Settings.PaymentDate.issue"),
        new("due", "Finance.Settings.PaymentDate.due"),
        new("today", "Finance.Settings.PaymentDate.today")
    ];

    /// <summary>
    /// The cash-book access context of a request.
    ///
    /// Whether the user may work on other users' cash books follows from the
    /// <c>finance.cash.all</c> permission claim of the request.
    /// </summary>
    private static CashAccess Access(ClaimsPrincipal principal, ICurrentUser user) =>
        new(user.UserId, principal.HasClaim("permission", "finance.cash.all"));
}
