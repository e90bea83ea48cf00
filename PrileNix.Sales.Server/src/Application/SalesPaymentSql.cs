/*
 * Builds SQL column fragments for payment status as string constants, each holding a {t}
 * placeholder for the outer documents alias, which the caller must substitute. Every column yields
 * NULL unless the document is one of the listed types and its root (the original, or itself) has
 * PaymentsBySales set and no ArchiveSource. Amounts due and paid are summed over the root and all
 * documents derived from it.
 */
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Один читаемый справочными экранами SQL для режима оплат.
/// </summary>
public static class SalesPaymentSql
{
    public const string PaidColumn = "CASE WHEN " + Tracked + " THEN ROUND(" + Paid + ", 2) END";
    public const string RemainingColumn = "CASE WHEN " + Tracked + " THEN ROUND(" + Due + " - " + Paid +
        ", 2) END";
    /// <summary>
    /// The first matching branch wins. With 100 due and 120 paid, the remainder of -20 gives
    /// Overpaid. With 100 due, nothing paid and a past due date, Overdue comes before Unpaid.
    /// </summary>
    public const string StatusColumn = "CASE WHEN " + Tracked + " THEN CASE " +
        "WHEN " + Due + " = 0 AND " + Paid + " = 0 THEN 'None' " +
        "WHEN " + Due + " - " + Paid + " = 0 THEN 'Paid' " +
        "WHEN (" + Due + " >= 0 AND " + Due + " - " + Paid + " < 0) OR (" +
        Due + " < 0 AND " + Due + " - " + Paid + " > 0) THEN 'Overpaid' " +
        "WHEN " + Due + " > 0 AND " + DueDate + " < CURRENT_DATE THEN 'Overdue' " +
        "WHEN " + Paid + " = 0 THEN 'Unpaid' ELSE 'PartiallyPaid' END END";
    private const string Tracked = "{t}.\"Type\" IN " + Types + " AND EXISTS (SELECT 1 FROM " +
        "\"sales\".\"documents\" r WHERE r.\"Id\" = " + Root +
        " AND r.\"PaymentsBySales\" AND r.\"ArchiveSource\" IS NULL)";
    private const string Types = "('Invoice', 'Receipt', 'Correction', 'ReceiptReturn')";
    private const string Root = "COALESCE({t}.\"OriginalDocumentId\", {t}.\"Id\")";
    /// <summary>
    /// Sums the gross totals of the non-cancelled, non-archived root and child documents; COALESCE
    /// turns no rows into 0.
    /// </summary>
    private const string Due = "(SELECT COALESCE(SUM(c.\"GrossTotal\"), 0) FROM \"sales\".\"documents\" c " +
        "WHERE (c.\"Id\" = " + Root + " OR c.\"OriginalDocumentId\" = " + Root + ") " +
        "AND c.\"ArchiveSource\" IS NULL AND c.\"CancelledAt\" IS NULL " +
        "AND c.\"Type\" IN " + Types + ")";
    /// <summary>
    /// Only payments not yet transferred count toward the paid amount.
    /// </summary>
    private const string Paid = "(SELECT COALESCE(SUM(p.\"Amount\"), 0) FROM \"sales\".\"payments\" p " +
        "JOIN \"sales\".\"documents\" c ON c.\"Id\" = p.\"DocumentId\" WHERE (c.\"Id\" = " +
        Root + " OR c.\"OriginalDocumentId\" = " + Root + ") AND p.\"TransferredAt\" IS NULL)";
    private const string DueDate = "(SELECT r.\"DueDate\" FROM \"sales\".\"documents\" r " +
        "WHERE r.\"Id\" = " + Root + ")";
}
