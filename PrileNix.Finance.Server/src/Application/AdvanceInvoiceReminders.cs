namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Setting keys and notification templates of the advance invoice due reminders.
/// </summary>
public static class AdvanceInvoiceSettings
{
    /// <summary>The settings group.</summary>
    public const string Settings = "finance";

    /// <summary>Days-before-due reminder window.</summary>
    public const string RemindDays = "advance.remind_days";

    /// <summary>Notification group codes to notify.</summary>
    public const string NotifyGroup = "advance.notify_group";

    /// <summary>The default window: five days.</summary>
    public const int DefaultRemindDays = 5;

    // The notification templates.
    public const string DueTemplate = "finance.advance_invoice_due";
    /// <summary>
    /// The templates differ only in their code; which one is sent follows from the AdvanceReminder
    /// value.
    /// </summary>
    public const string OverdueTemplate = "finance.advance_invoice_overdue";
    public const string MonthEndTemplate = "finance.advance_invoice_month_end";
}

/// <summary>Which advance invoice reminder applies.</summary>
public enum AdvanceReminder
{
    /// <summary>
    /// None means no reminder is sent for the invoice.
    /// </summary>
    None,
    MonthEnd,
    Due,
    Overdue,
}
