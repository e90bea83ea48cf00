/*
 * Defines the view and manage permission keys for cost records and lists both as permission
 * definitions under the finance menu.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// Uprawnienia ewidencji kosztów: podgląd i zarządzanie.
/// </summary>
public static class CostPermissions
{
    public const string View = "finance.costs.view";
    public const string Manage = "finance.costs.manage";

    /// <summary>
    /// Each entry reuses a key constant above.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(View, "Permission.finance.costs.view", "Menu.Finance"),
        new(Manage, "Permission.finance.costs.manage", "Menu.Finance"),
    ];
}
