using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// The payment position of a payment chain - a root document with its
/// documents and the payments recorded against them.
///
/// Status is computed from the figures rather than stored: no flag runs
/// alongside the data and can quietly disagree with it. <see cref="Today"/>
/// is passed in so Overdue is deterministic.
/// </summary>
internal sealed record PaymentChain(
    SalesDocument Root,
    IReadOnlyList<SalesDocument> Documents,
    IReadOnlyList<SalesPayment> Payments,
    DateOnly Today)
{
    /// <summary>Document types whose totals count towards what is due.</summary>
    public static readonly SalesDocumentType[] PaidTypes =
    [SalesDocumentType.Invoice, SalesDocumentType.Receipt];

    /// <summary>
    /// Payments are tracked only for a root that is not archived and whose
    /// payments are handled by Sales.
    /// </summary>
    public bool Tracked => Root.PaymentsBySales && !Root.IsArchived;

    /// <summary>
    /// Archived documents and types outside PaidTypes add nothing, so a chain of only such
    /// documents has Due 0.
    /// </summary>
    public decimal Due => Documents.Where(d => !d.IsArchived && PaidTypes.Contains(d.Type)).Sum(d => d.GrossTotal);

    public decimal Paid => Payments.Sum(p => p.Amount);

    public decimal Remaining => Due - Paid;

    public DateOnly? DueDate => Root.DueDate;

    /// <summary>
    /// An untracked root is NotApplicable whatever its figures.
    /// </summary>
    public SalesPaymentStatus Status => Tracked ? StatusOf(Due, Paid, DueDate, Today) : SalesPaymentStatus.None;

    /// <summary>
    /// The status rule, derived from the figures alone.
    /// </summary>
    public static SalesPaymentStatus StatusOf(decimal due, decimal paid, DateOnly? dueDate, DateOnly today)
    {
        var remaining = due - paid;

        // Nothing to cover and nothing covering it: the chain is not
        // participating.
        if (due == 0m && paid == 0m) return SalesPaymentStatus.None;

        // This is checked before Overdue, so a chain settled exactly is Paid even after its due
        // date.
        if (remaining == 0m) return SalesPaymentStatus.Paid;

        // Paid past the figure, for a positive as well as a negative amount due.
        if ((due >= 0m && remaining < 0m) || (due < 0m && remaining > 0m)) return SalesPaymentStatus.Overpaid;

        // Only a positive amount due with a due date strictly before today is Overdue. For
        // example, due 100, paid 40 and a due date of yesterday gives Overdue instead of
        // PartiallyPaid.
        if (due > 0m && dueDate is { } d && d < today) return SalesPaymentStatus.Overdue;

        // Nothing taken yet is Awaiting; anything short of the full amount is
        // PartiallyPaid.
        return paid == 0m ? SalesPaymentStatus.Unpaid : SalesPaymentStatus.PartiallyPaid;
    }
}
