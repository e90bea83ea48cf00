/*
 * Defines the KSeF module's permission keys as string constants and lists them in All as
 * PermissionDefinition entries. Each entry pairs a key with that key prefixed by "Permission." and
 * with the shared "Menu.Ksef" value.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Ksef.Contracts;

/// <summary>Uprawnienia modułu KSeF.</summary>
public static class KsefPermissions
{
    public const string Send = "ksef.send";
    public const string Import = "ksef.import";
    public const string Settings = "ksef.settings";
    public const string SalesImport = "ksef.sales_import";
    public const string ChangeOffline = "ksef.change_offline";
    public const string DeleteSent = "ksef.delete_sent";

    /// <summary>
    /// All holds all six constants once each; a new constant needs its own entry here or All will
    /// not contain it.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(Send, "Permission.ksef.send", "Menu.Ksef"),
        new(Import, "Permission.ksef.import", "Menu.Ksef"),
        new(Settings, "Permission.ksef.settings", "Menu.Ksef"),
        new(SalesImport, "Permission.ksef.sales_import", "Menu.Ksef"),
        new(ChangeOffline, "Permission.ksef.change_offline", "Menu.Ksef"),
        new(DeleteSent, "Permission.ksef.delete_sent", "Menu.Ksef"),
    ];
}
