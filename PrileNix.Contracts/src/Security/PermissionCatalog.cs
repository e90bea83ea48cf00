/*
 * Defines the permission names the core uses, how a permission name becomes a policy name, and a
 * catalog that describes each permission for display. Every permission is a dotted string constant
 * in CorePermissions. All pairs each of those constants with a localization key for its display
 * name and a group key. PermissionPolicy builds a policy name by putting a fixed prefix in front
 * of a permission name.
 */
namespace PrileNix.Contracts.Security;

/// <summary>
/// Name is the permission string. In every entry of All, DisplayNameKey is that name with
/// "Permission." in front, and GroupKey is one of three group keys.
/// </summary>
public sealed record PermissionDefinition(
    string Name,
    string DisplayNameKey,
    string GroupKey);

/// <summary>
/// Builds policy names from permission names.
/// </summary>
public static class PermissionPolicy
{
    public const string Prefix = "Permission:";
    public const string ClaimType = "permission";

    /// <summary>
    /// This is plain concatenation with no checks. For example, For("core.users.manage") returns
    /// "Permission:core.users.manage", and a null argument yields just the prefix.
    /// </summary>
    public static string For(string permission) => Prefix + permission;
}

/// <summary>
/// Names follow the pattern core.&lt;area&gt;.&lt;action&gt;. For example, core.exchange_rates.view
/// and core.exchange_rates.manage cover reading and changing the same area.
/// </summary>
public static class CorePermissions
{
    public const string ManagePlugins = "core.plugins.manage";
    public const string ManageRoles = "core.roles.manage";
    public const string ManageUsers = "core.users.manage";
    public const string ManageViews = "core.views.manage";
    public const string ManageJobs = "core.jobs.manage";
    public const string ManageDashboard = "core.dashboard.manage";
    public const string ManageCompany = "core.company.manage";
    public const string ManagePrinting = "core.print.manage";
    public const string ManageDocuments = "core.documents.manage";
    public const string ManageDictionaries = "core.dictionaries.manage";
    public const string ViewExchangeRates = "core.exchange_rates.view";
    public const string ManageExchangeRates = "core.exchange_rates.manage";
    public const string ManagePrintTemplates = "core.print.templates.manage";
    /// <summary>Permission category covering the customizations a user can make to
    /// list pages (filters and sort).</summary>
    public const string CustomizeLists = "core.lists.customize";
    /// <summary>Views permission: customize views.</summary>
    public const string CustomizeViews = "core.views.customize";
    /// <summary>Lists permission: save customizations for everyone (as a global grid).</summary>
    public const string SetCompanyLists = "core.lists.company";
    /// <summary>Lists permission: apply formatting in own grids.</summary>
    public const string FormatLists = "core.lists.format";
    /// <summary>Lists permission: apply formatting to the shared default.</summary>
    public const string FormatCompanyLists = "core.lists.format.company";
    /// <summary>Lists permission: export grid data to Excel.</summary>
    public const string ExportLists = "core.lists.export";
    /// <summary>
    /// These are administration permissions, and All groups them under Menu.Administration, unlike
    /// the list options above.
    /// </summary>
    public const string ManageNotifications = "core.notifications.manage";
    public const string ManagePluginSettings = "core.plugins.settings";
    public const string ViewLogs = "core.logs.view";
    public const string ManageLogs = "core.logs.manage";
    public const string ViewLicense = "core.license.view";

    /// <summary>
    /// This is a role name, not a permission, so it has no entry in All.
    /// </summary>
    public const string AdministratorRole = "Administrator";

    /// <summary>
    /// Holds all 24 permissions defined above, one entry each. 18 fall under Menu.Administration, 5
    /// under Lists.Title, and CustomizeViews alone under Views.Title. A new permission constant
    /// appears in this catalog only once it gets its own entry here.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(ManagePlugins, "Permission.core.plugins.manage", "Menu.Administration"),
        new(ManageRoles, "Permission.core.roles.manage", "Menu.Administration"),
        new(ManageUsers, "Permission.core.users.manage", "Menu.Administration"),
        new(ManageViews, "Permission.core.views.manage", "Menu.Administration"),
        new(ManageJobs, "Permission.core.jobs.manage", "Menu.Administration"),
        new(ManageDashboard, "Permission.core.dashboard.manage", "Menu.Administration"),
        new(ManageCompany, "Permission.core.company.manage", "Menu.Administration"),
        new(ManagePrinting, "Permission.core.print.manage", "Menu.Administration"),
        new(ManagePrintTemplates, "Permission.core.print.templates.manage", "Menu.Administration"),
        new(ManageDocuments, "Permission.core.documents.manage", "Menu.Administration"),
        new(ManageDictionaries, "Permission.core.dictionaries.manage", "Menu.Administration"),
        new(ViewExchangeRates, "Permission.core.exchange_rates.view", "Menu.Administration"),
        new(ManageExchangeRates, "Permission.core.exchange_rates.manage", "Menu.Administration"),
        new(ManageNotifications, "Permission.core.notifications.manage", "Menu.Administration"),
        new(ManagePluginSettings, "Permission.core.plugins.settings", "Menu.Administration"),
        new(ViewLogs, "Permission.core.logs.view", "Menu.Administration"),
        new(ManageLogs, "Permission.core.logs.manage", "Menu.Administration"),
        new(ViewLicense, "Permission.core.license.view", "Menu.Administration"),
        new(CustomizeLists, "Permission.core.lists.customize", "Lists.Title"),
        new(SetCompanyLists, "Permission.core.lists.company", "Lists.Title"),
        new(FormatLists, "Permission.core.lists.format", "Lists.Title"),
        new(FormatCompanyLists, "Permission.core.lists.format.company", "Lists.Title"),
        new(ExportLists, "Permission.core.lists.export", "Lists.Title"),
        new(CustomizeViews, "Permission.core.views.customize", "Views.Title"),
    ];
}
