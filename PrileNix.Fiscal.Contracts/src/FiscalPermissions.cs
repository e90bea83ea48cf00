namespace PrileNix.Fiscal.Contracts;

using PrileNix.Contracts.Security;

/// <summary>
/// Stałe uprawnień drukarek fiskalnych.
/// </summary>
public static class FiscalPermissions
{
    /// <summary>Drukowanie dokumentów na drukarce fiskalnej.</summary>
    public const string Print = "fiscal.print";

    /// <summary>Zarządzanie listą drukarek fiskalnych (dodawanie, edycja, usuwanie, test połączenia).</summary>
    public const string Manage = "fiscal.printers.manage";

    /// <summary>Obsługa szuflady drukarki fiskalnej.</summary>
    public const string Drawer = "fiscal.drawer";

    /// <summary>Usuwanie wydrukowanych dokumentów.</summary>
    public const string DeletePrinted = "fiscal.delete_printed";

    /// <summary>
    /// Every constant above needs an entry here. Each entry pairs the permission code with its
    /// translation key, and all of them share the Fiscal.Title group key. A constant left out of
    /// this array has no definition.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new PermissionDefinition(Print, "Permission.fiscal.print", "Fiscal.Title"),
        new PermissionDefinition(Manage, "Permission.fiscal.printers.manage", "Fiscal.Title"),
        new PermissionDefinition(Drawer, "Permission.fiscal.drawer", "Fiscal.Title"),
        new PermissionDefinition(DeletePrinted, "Permission.fiscal.delete_printed", "Fiscal.Title"),
    ];
}
