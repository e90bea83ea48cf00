namespace PrileNix.Contracts.Client.Lists;

/// <summary>The color class of a badge — enough to say whether the value is fine, wrong or pending.</summary>
public enum BadgeColor { Neutral, Success, Danger, Warning }

/// <summary>The button color of an action.</summary>
public enum ActionColor { Default, Primary, Success, Warning, Danger, Info }

/// <summary>How an action is offered.</summary>
public enum ActionChoice
{
  /// <summary>A button in the list.</summary>
  Button,
  /// <summary>An entry of the list window's dropdown.</summary>
  Menu,
  /// <summary>Both — a button and the dropdown.</summary>
  ButtonAndMenu,
  /// <summary>Reachable only from another window.</summary>
  Hidden,
}

/// <summary>The icon classes of the common list actions.</summary>
public static class ActionIcons
{
  /// <summary>
  /// Each value pairs the Syncfusion base class e-icons with a glyph class. The icon renders only
  /// with both.
  /// </summary>
  public const string Open = "e-icons e-open-link";
  public const string View = "e-icons e-eye";
  public const string Edit = "e-icons e-edit";
  public const string Delete = "e-icons e-trash";
  public const string Print = "e-icons e-print";
  public const string Approve = "e-icons e-check";
  public const string Cancel = "e-icons e-close";
  public const string Add = "e-icons e-plus";
  public const string Send = "e-icons e-send";
  /// <summary>
  /// Several glyphs differ from the action name: Ship uses export, Receipt description, Reopen undo
  /// and Money sum. Search by class, not by action.
  /// </summary>
  public const string Ship = "e-icons e-export";
  public const string Document = "e-icons e-file-new";
  public const string Receipt = "e-icons e-description";
  public const string Reopen = "e-icons e-undo";
  public const string Refresh = "e-icons e-refresh";
  public const string Money = "e-icons e-sum";
  public const string Settings = "e-icons e-settings";
  public const string Copy = "e-icons e-copy";
  public const string Download = "e-icons e-download";
}
