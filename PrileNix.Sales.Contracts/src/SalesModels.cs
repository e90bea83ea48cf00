using System;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// How line VAT is computed, from Admin → VAT. <see cref="LineSum"/> totals every
/// line's VAT and rounds once per rate group (the accounting convention — matches the
/// invoice, so order, shipment, context and invoice totals agree to the cent).
/// </summary>
public enum VatCalculation
{
    /// <summary>Default: sum unrounded line VAT per rate group, round one gross amount.</summary>
    LineSum = 0,

    /// <summary>Italian legal: per rate group, sum net, calc and round VAT, total gross.</summary>
    RateTotals = 1
}

/// <summary>
/// What happens when a shipment is saved with more quantity on a product than the order needs.
/// </summary>
public enum ShipmentOverMode
{
    /// <summary>Refuse the save until the quantity is reduced. Default.</summary>
    Block = 0,

    /// <summary>Save it, but warn that goods were shipped that were never ordered.</summary>
    Warn = 1
}

/// <summary>Stats trend grouping: by day, ISO week or calendar month.</summary>
public enum StatsGrouping { Day, Week, Month }

/// <summary>Well-known keys in the per-tenant Sales settings group ("sales").</summary>
public static class SalesSettingsKeys
{
    /// <summary>
    /// Group that the keys in this class and in SalesReservationKeys belong to. All of them are
    /// const, so callers compile the strings in, and changing one means rebuilding every assembly
    /// that references it.
    /// </summary>
    public const string Settings = "sales";
    /// <summary>
    /// Stores a VatCalculation choice. LineSum has value 0, so default(VatCalculation) yields it.
    /// </summary>
    public const string VatCalculation = "calculation.vat";
    /// <summary>
    /// Receipts are always entered with gross prices, so this setting no longer
    /// changes any calculation.
    /// </summary>
    [Obsolete("Receipts are always in gross prices; the setting is not used any more.")]
    public const string ReceiptBasis = "calculation.basis.receipt";
    public const string InvoiceWithoutTaxIdBasis = "calculation.basis.invoice_no_tax_id";
    public const string InvoiceBasis = "calculation.basis.invoice";
    public const string DiscountCombination = "calculation.discounts";
    public const string DocumentRemoval = "documents.removal";
}

/// <summary>Reservation defaults and reminders, per tenant ("sales" settings group).</summary>
public static class SalesReservationKeys
{
    public const string DefaultReserve = "reservation.reserve";
    public const string Mode = "reservation.mode";              // "days" | "working_days"
    public const string Days = "reservation.days";
    public const string WorkingDays = "reservation.working_days";
    public const string RemindDays = "reservation.remind_days"; // CSV of days-left thresholds

    /// <summary>
    /// Unlike the keys above, these four carry a "sales." prefix. They name message templates and
    /// the reminder job, not settings within the group.
    /// </summary>
    public const string ExpiringTemplate = "sales.reservation_expiring";
    public const string ExpiredTemplate = "sales.reservation_expired";
    public const string ArrivedTemplate = "sales.reservation_stock_arrived";
    public const string ReminderJob = "sales.reservation-reminders";
}
