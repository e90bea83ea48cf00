namespace PrileNix.Contracts.Client;

/// <summary>
/// The client contract of the extensibility layer: the names of the menu groups and of the
/// slots in which the shell renders components that feature modules ship.
/// </summary>
public static class Extensibility
{
  /// <summary>
  /// These are menu group keys. The string value, not the constant name, is what gets compared, so
  /// changing a value splits it from any code still using the old text.
  /// </summary>
  public const string CatalogMenuGroup = "catalog";
  public const string SalesMenuGroup = "sales";
  public const string InventoryMenuGroup = "inventory";
  public const string AdministrationMenuGroup = "administration";
  /// <summary>
  /// The ordered sets of components the shell renders elsewhere than inline where a module
  /// ships them.
  /// </summary>
  public const string DashboardWidgetsSlot = "dashboard.widgets";
  /// <summary>
  /// Slot keys follow an "area.part" pattern, as in the dashboard slot above; new slots should keep
  /// it.
  /// </summary>
  public const string HeaderSlot = "layout.header";
  public const string LayoutHostSlot = "layout.host";
  public const string CompanySettingsSlot = "admin.company";
  public const string UserCardSlot = "admin.user";
  /// <summary>The e-mail part of a record's print preview.</summary>
  public const string PrintEmailSlot = "print.email";
  /// <summary>The detail of a mail message.</summary>
  public const string MailMessageSlot = "mail.message";
}
