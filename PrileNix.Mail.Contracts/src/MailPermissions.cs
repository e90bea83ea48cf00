/*
 * Mail permission keys and their definitions, both filed under the mail menu.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Mail.Contracts;

// Permissões do módulo mail.
public static class MailPermissions
{
    public const string Use = "mail.use";
    public const string ManageAccounts = "mail.accounts.manage";

    /// <summary>
    /// Each entry pairs a key with its label key.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(Use, "Permission.mail.use", "Menu.Mail"),
        new(ManageAccounts, "Permission.mail.accounts.manage", "Menu.Mail"),
    ];
}
