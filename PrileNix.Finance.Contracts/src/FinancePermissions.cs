/*
 * Declares the finance module's permission codes as constants and gathers them into All. Each
 * entry pairs a code with a key made of "Permission." plus that code, and with the string
 * "Menu.Finance".
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// Uprawnienia modułu finansowego.
/// </summary>
public static class FinancePermissions
{
    // --- Settlements ---
    public const string ViewSettlements = "finance.settlements.view";
    public const string ManageSettlements = "finance.settlements.manage";

    // --- Cash ---
    public const string ViewCash = "finance.cash.view";
    public const string OperateCash = "finance.cash.operate";
    public const string AllRegisters = "finance.cash.all";
    public const string CloseReports = "finance.cash.close";
    public const string EditOperations = "finance.cash.edit";
    /// <summary>
    /// Unlike the other register-related codes, this one uses the "finance.registers" prefix
    /// instead of "finance.cash".
    /// </summary>
    public const string ManageRegisters = "finance.registers.manage";

    /// <summary>
    /// Each constant above appears here exactly once. A new permission constant stays out of this
    /// array until an entry is added, and its second argument should follow the same "Permission."
    /// plus code pattern.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(ViewSettlements, "Permission.finance.settlements.view", "Menu.Finance"),
        new(ManageSettlements, "Permission.finance.settlements.manage", "Menu.Finance"),
        new(ViewCash, "Permission.finance.cash.view", "Menu.Finance"),
        new(OperateCash, "Permission.finance.cash.operate", "Menu.Finance"),
        new(AllRegisters, "Permission.finance.cash.all", "Menu.Finance"),
        new(CloseReports, "Permission.finance.cash.close", "Menu.Finance"),
        new(EditOperations, "Permission.finance.cash.edit", "Menu.Finance"),
        new(ManageRegisters, "Permission.finance.registers.manage", "Menu.Finance")
    ];
}
