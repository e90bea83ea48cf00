namespace PrileNix.Sales.Contracts;

public static class DocumentPaymentRules
{
    /// <summary>
    /// Derives the status from the amounts: fully paid / overpaid / overdue / partially paid /
    /// unpaid; a zero amount due with nothing paid means "Without payment".
    /// </summary>
    public static SalesPaymentStatus StatusOf(decimal due, decimal paid, DateOnly? dueDate, DateOnly today)
    {
        decimal balance = due - paid;

        // Must come before the balance check: 0 - 0 gives balance 0, which would otherwise read as
        // Paid.
        if (due == 0 && paid == 0)
            return SalesPaymentStatus.None;
        if (balance == 0)
            return SalesPaymentStatus.Paid;
        // Handles negative amounts due: due -100 and paid -150 give balance 50, which counts as
        // Overpaid.
        if (due >= 0 && balance < 0 || due < 0 && balance > 0)
            return SalesPaymentStatus.Overpaid;
        // Checked before "Unpaid" so an unpaid document past its due date shows as Overdue.
        if (due > 0 && dueDate is { } d && d < today)
            return SalesPaymentStatus.Overdue;
        return paid == 0 ? SalesPaymentStatus.Unpaid : SalesPaymentStatus.PartiallyPaid;
    }
}
