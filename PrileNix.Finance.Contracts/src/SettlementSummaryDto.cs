/*
 * Records for settlement reporting: totals by status, an aging split into five buckets whose Total
 * sums all of them on each read, and overdue debt per customer.
 */
namespace PrileNix.Finance.Contracts;

public sealed record SettlementSummaryDto(int Count, decimal Amount, decimal Settled, decimal Remaining, decimal Overdue);

public sealed record AgingDto(decimal NotDue, decimal Days1To30, decimal Days31To60, decimal Days61To90, decimal Over90)
{
    public decimal Total => NotDue + Days1To30 + Days31To60 + Days61To90 + Over90;
}

public sealed record DebtorDto(Guid CustomerId, string CustomerName, decimal Overdue, decimal Remaining, int OldestDaysOverdue);
