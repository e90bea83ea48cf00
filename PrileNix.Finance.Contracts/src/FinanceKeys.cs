/*
 * Holds the finance module's string keys, each prefixed with "finance.", and one numeric limit,
 * grouped into small static classes. Because they are const, their values are copied into every
 * assembly that uses them, so a change takes effect there only after those assemblies are rebuilt.
 */
namespace PrileNix.Finance.Contracts;

public static class FinanceAutomation
{
    public const string OrderPaymentsChanged = "finance.order.payments-changed";
}

public static class FinanceExtensibility
{
    public const string KsefInvoiceSlot = "finance.ksef_invoice";
}

public static class FinanceLimits
{
    public const int MaxSettleMany = 500;
}

public static class FinanceLists
{
    public const string SettlementEntity = "finance.settlement";
    public const string Settlements = "finance.settlements";
    public const string OperationEntity = "finance.operation";
    public const string Operations = "finance.operations";
}

public static class FinanceOptions
{
    public const string CreatesSettlement = "finance.creates_settlement";
}

public static class FinancePrints
{
    /// <summary>
    /// This string is the same as FinanceLists.OperationEntity. The two sit in different classes,
    /// so sharing the value causes no name clash.
    /// </summary>
    public const string Operation = "finance.operation";
    public const string CashReport = "finance.cash_report";
}

public static class FinanceWidgets
{
    public const string Aging = "finance.aging";
    public const string Debtors = "finance.debtors";
    public const string Balances = "finance.balances";
}
