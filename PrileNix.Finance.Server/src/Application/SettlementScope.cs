namespace PrileNix.Finance.Server.Application;

/// <summary>
/// The Settlements list scope: <see cref="All"/> = every settlement, <see cref="Unsettled"/> = debts not
/// fully covered by payments, <see cref="Overdue"/> = debts past their due date.
/// </summary>
public enum SettlementScope
{
    /// <summary>
    /// All applies no payment-state filter.
    /// </summary>
    All,
    Unsettled,
    Overdue,
}
