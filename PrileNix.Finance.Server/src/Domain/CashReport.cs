/*
 * Keeps one period of a register's cash book: an opening balance, running Income and Expense
 * totals, an operation count and an open or closed status. Open chains a new report after the
 * previous closed one and carries its closing balance forward. Add, Remove and Change adjust the
 * totals only while the report is open, and each re-checks that the balance stays non-negative
 * unless the register allows a negative balance. Close fixes ToDate, Reopen clears it, and
 * ClosingBalance is always derived from the three amounts.
 */
using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Domain;

public sealed class CashReport : AggregateRoot
{
    private CashReport() { }

    public Guid RegisterId { get; private set; }

    /// <summary>Redni broj unutar registra, za niz na pregledu i za broj dokumenta.</summary>
    public int Ordinal { get; private set; }

    public string Number { get; private set; } = "";
    public DateOnly FromDate { get; private set; }
    public DateOnly? ToDate { get; private set; }

    public decimal OpeningBalance { get; private set; }
    public decimal Income { get; private set; }
    public decimal Expense { get; private set; }
    public int OperationCount { get; private set; }
    public CashReportStatus Status { get; private set; }

    public DateTimeOffset OpenedAt { get; private set; }

    public DateTimeOffset? ClosedAt { get; private set; }

    public uint RowVersion { get; private set; }

    /// <summary>Izračuna se, nikad se ne pamti.</summary>
    public decimal ClosingBalance => OpeningBalance + Income - Expense;

    public static CashReport Open(Register register, CashReport? previous, DateOnly fromDate,
        decimal? openingBalance, DateTimeOffset now)
    {
        if (!register.IsActive) throw new DomainException("register_inactive", register.Code);
        // The previous report must be closed, and the new period may not start before the previous
        // ToDate. Starting on that same date is allowed.
        if (previous is not null && previous.Status == CashReportStatus.Open)
            throw new DomainException("cash_report_already_open", register.Code);
        if (previous?.ToDate is { } overlaps && fromDate < overlaps)
            throw new DomainException("cash_report_overlaps", overlaps);
        // A stated opening balance must equal the previous closing balance. When a previous report
        // exists, its closing balance is used, and rounding applies only to a stated balance or
        // the default of 0.
        if (previous is not null && openingBalance is { } stated && stated != previous.ClosingBalance)
            throw new DomainException("cash_report_opening_balance");
        var opening = previous?.ClosingBalance
            ?? decimal.Round(openingBalance ?? 0, 2, MidpointRounding.AwayFromZero);
        if (opening < 0 && !register.AllowsNegativeBalance)
            throw new DomainException("cash_balance_negative", register.Code, opening);
        // The numbering continues from the previous report: previous Ordinal 4 gives 5 and Number
        // "CODE/5".
        var ordinal = (previous?.Ordinal ?? 0) + 1;
        return new CashReport
        {
            RegisterId = register.Id,
            Ordinal = ordinal,
            Number = $"{register.Code}/{ordinal}",
            FromDate = fromDate,
            OpeningBalance = opening,
            Status = CashReportStatus.Open,
            OpenedAt = now,
        };
    }

    public void RequireOpen()
    {
        if (Status != CashReportStatus.Open) throw new DomainException("cash_report_closed", Number);
    }

    public void Add(CashDirection direction, decimal amount, DateOnly date, DateOnly today, bool allowNegative)
    {
        RequireOpen();
        // The operation date must lie between FromDate and today, inclusive.
        if (date < FromDate || date > today)
            throw new DomainException("operation_date_outside_report", FromDate, today);
        if (direction == CashDirection.Income)
        {
            Income += amount;
        }
        else
        {
            // Only expenses can lower the balance. With balance 100, an expense of 100 leaves 0,
            // while 100.01 throws.
            if (!allowNegative && amount > ClosingBalance)
                throw new DomainException("cash_balance_negative", Number, ClosingBalance);
            Expense += amount;
        }
        OperationCount++;
    }

    public void Remove(CashDirection direction, decimal amount, bool allowNegative)
    {
        RequireOpen();
        if (direction == CashDirection.Income)
        {
            // Removing income lowers the balance, so only that case is checked. Removing an
            // expense raises it. No date check applies here.
            if (!allowNegative && ClosingBalance - amount < 0)
                throw new DomainException("cash_balance_negative", Number, ClosingBalance - amount);
            Income -= amount;
        }
        else
        {
            Expense -= amount;
        }
        OperationCount--;
    }

    public void Change(CashDirection direction, decimal oldAmount, decimal newAmount, DateOnly date, DateOnly today,
        bool allowNegative)
    {
        RequireOpen();
        if (date < FromDate || date > today)
            throw new DomainException("operation_date_outside_report", FromDate, today);
        // delta is the change to the balance: income 100→80 gives -20, and expense 50→70 also
        // gives -20. The negative-balance check runs only when delta is negative, and
        // OperationCount stays the same.
        var delta = direction == CashDirection.Income ? newAmount - oldAmount : oldAmount - newAmount;
        if (!allowNegative && delta < 0 && ClosingBalance + delta < 0)
            throw new DomainException("cash_balance_negative", Number, ClosingBalance + delta);
        if (direction == CashDirection.Income)
            Income += newAmount - oldAmount;
        else
            Expense += newAmount - oldAmount;
    }

    public void Close(DateOnly toDate, DateOnly? lastOperation, DateTimeOffset now)
    {
        RequireOpen();
        // ToDate must be no earlier than FromDate or, when given, the last operation's date. The
        // error reports lastOperation, or FromDate when there is none.
        if (toDate < FromDate || lastOperation is { } lastOperationDate && toDate < lastOperationDate)
            throw new DomainException("cash_report_close_date", lastOperation ?? FromDate);
        ToDate = toDate;
        Status = CashReportStatus.Closed;
        ClosedAt = now;
    }

    public void Reopen()
    {
        // Only a closed report can reopen. Opening balance and totals are kept as they were.
        if (Status != CashReportStatus.Closed) throw new DomainException("cash_report_already_open", Number);
        ToDate = null;
        ClosedAt = null;
        Status = CashReportStatus.Open;
    }

}
