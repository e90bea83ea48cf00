/*
 * Defines fixed string codes for sales document types, a mapping from the SalesDocumentType enum
 * to those codes, and the request record for sales statistics.
 */
namespace PrileNix.Sales.Contracts;

/// <summary>Коды документов продаж для построителя результата: название и деньги.</summary>
public static class SalesDocumentTypes
{
    /// <summary>
    /// Each code is the "sales." prefix followed by a snake_case name.
    /// </summary>
    public const string Order = "sales.order";
    public const string Invoice = "sales.invoice";
    public const string Receipt = "sales.receipt";
    public const string AdvanceInvoice = "sales.advance_invoice";
    public const string AdvanceCorrection = "sales.advance_correction";
    public const string Correction = "sales.correction";
    public const string ReceiptReturn = "sales.receipt_return";
    public const string SyvarioRefund = "sales.syvario_refund";

    /// <summary>
    /// Each listed enum value returns its own code; any other value falls back to the Invoice code,
    /// so no value maps to Order.
    /// </summary>
    public static string For(SalesDocumentType type) => type switch
    {
        SalesDocumentType.Invoice => Invoice,
        SalesDocumentType.Receipt => Receipt,
        SalesDocumentType.AdvanceInvoice => AdvanceInvoice,
        SalesDocumentType.AdvanceCorrection => AdvanceCorrection,
        SalesDocumentType.Correction => Correction,
        SalesDocumentType.ReceiptReturn => ReceiptReturn,
        SalesDocumentType.SyvarioRefund => SyvarioRefund,
        _ => Invoice,
    };
}

/// <summary>
/// Only Period is required; comparison defaults to None and grouping to Day.
/// </summary>
public sealed record SalesStatsRequest(
    string Period,
    SalesComparison Compare = SalesComparison.None,
    StatsGrouping Grouping = StatsGrouping.Day,
    Guid? WarehouseId = null);
