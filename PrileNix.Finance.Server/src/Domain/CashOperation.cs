/*
 * Records one cash-register or bank movement, in or out, and tracks how much of it has already
 * been spent on settlements. Record checks the register and report, rounds the amount, and books
 * it into the open CashReport through Add before it builds the operation and raises the recorded
 * event. Settle matches the operation against a settlement of the kind implied by Direction, for
 * the same customer, and raises AllocatedAmount. Release lowers it again. Update edits the
 * operation but keeps Amount at or above what is already allocated.
 */
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Domain;

/// <summary>
/// Jedna uplata ili isplata blagajne. <see cref="Unallocated"/> je koliko operacije
/// još nije utrošeno u podmirenja, pa može i na više podmirenja odjednom.
/// </summary>
public sealed class CashOperation : AggregateRoot
{
    private CashOperation() { }

    public Guid RegisterId { get; private set; }

    public string RegisterCode { get; private set; } = "";

    public RegisterType RegisterType { get; private set; }

    public Guid ReportId { get; private set; }
    public string Number { get; private set; } = "";
    public DateOnly Date { get; private set; }
    public CashDirection Direction { get; private set; }
    public decimal Amount { get; private set; }
    public decimal AllocatedAmount { get; private set; }

    public Guid? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    public string? Description { get; private set; }
    public Guid? SourceDocumentId { get; private set; }

    public string? CounterpartyAccount { get; private set; }

    public bool? AccountOnWhiteList { get; private set; }
    public string? AccountCheckRequestId { get; private set; }
    public DateTimeOffset? AccountCheckedAt { get; private set; }

    public void SetCounterpartyAccount(string? account, BankAccountVerification? check)
    {
        // Whitespace-only or null input clears the account. Otherwise every character that is not
        // a letter or digit is dropped and the rest is upper-cased, so " rs35-160 " becomes
        // "RS35160".
        CounterpartyAccount = string.IsNullOrWhiteSpace(account)
            ? null
            : new string(account.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // The three verification fields are copied from check independently of the account, so a
        // null check clears all three.
        AccountOnWhiteList = check?.OnWhiteList;
        AccountCheckRequestId = check?.RequestId;
        AccountCheckedAt = check?.CheckedAt;
    }

    public DateTimeOffset CreatedAt { get; private set; }

    public void ChangeCustomer(Guid? customerId, string? customerName)
    {
        CustomerId = customerId;
        CustomerName = customerName;
    }

    /// <summary>
    /// For example, Amount 100 with AllocatedAmount 30 gives 70 still free for settlements.
    /// </summary>
    public decimal Unallocated => Amount - AllocatedAmount;

    /// <summary>Smer pod kojim se ova operacija troši: priljev traži potraživanje koje naplaćuje, a odliv obavezu, koja se plaća.</summary>
    public SettlementKind SettlesKind => Direction == CashDirection.Income
        ? SettlementKind.Receivable : SettlementKind.Payable;

    public static CashOperation Record(Register register, CashReport report, string number,
        CashDirection direction, DateOnly date, DateOnly today, decimal amount,
        Guid? customerId, string? customerName, string? description, Guid? sourceDocumentId,
        DateTimeOffset now)
    {
        // The report must belong to this register, the register must be active, and the amount
        // must be positive before anything is booked.
        if (report.RegisterId != register.Id) throw new DomainException("cash_report_unknown");
        if (!register.IsActive) throw new DomainException("register_inactive", register.Code);
        if (amount <= 0) throw new DomainException("operation_amount_invalid");
        // Rounding happens before the report is touched, so the report totals and Amount hold the
        // same value, e.g. 10.005 becomes 10.01.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

        // The report is updated before the operation exists, so if Add throws (report closed, date
        // outside the report, balance going negative) no operation is created.
        report.Add(direction, amount, date, today, register.AllowsNegativeBalance);

        var operation = new CashOperation
        {
            RegisterId = register.Id,
            RegisterCode = register.Code,
            RegisterType = register.Type,
            ReportId = report.Id,
            Number = Guard.NotEmpty(number, nameof(Number)),
            Date = date,
            Direction = direction,
            Amount = amount,
            CustomerId = customerId,
            CustomerName = customerName,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            SourceDocumentId = sourceDocumentId,
            CreatedAt = now,
        };

        // The event carries the register's point of sale and a flag that is true for income.
        operation.Raise(new CashOperationRecordedEvent(
            operation.Id, operation.Number, register.Id, register.PointOfSaleId,
            direction == CashDirection.Income, amount, sourceDocumentId));
        return operation;
    }

    public Allocation Settle(Settlement settlement, decimal? amount, decimal? currencyAmount = default)
    {
        // A settlement can be paid only by an operation of the matching direction and for the same
        // customer, where a null CustomerId must match a null.
        if (settlement.Kind != SettlesKind)
            throw new DomainException("operation_wrong_settlement_kind", settlement.Number);
        if (settlement.CustomerId != CustomerId)
            throw new DomainException("operation_other_customer", settlement.Number);

        // With no explicit amount, the smaller of the free part and the settlement's Remaining is
        // used: Unallocated 70 and Remaining 50 gives 50. An explicit amount above Unallocated
        // throws.
        var asked = amount ?? Math.Min(Unallocated, settlement.Remaining);
        if (asked > Unallocated) throw new DomainException("operation_overallocated", Number, Unallocated);

        // A settlement with no CurrencyRemaining is allocated in the domestic amount only.
        // AllocatedAmount grows by the amount the returned allocation reports.
        if (settlement.CurrencyRemaining is not { } remaining)
        {
            var allocation = settlement.Allocate(asked, Date, Guid.CreateVersion7(), Id, Number, Id);
            AllocatedAmount += allocation.Amount;
            return allocation;
        }
        // On the currency path the domestic amount must be positive.
        if (asked <= 0) throw new DomainException("settlement_amount_invalid");
        // An explicit currency amount is used as given. If the domestic amount clears the whole
        // domestic remainder, the whole currency remainder is taken. Otherwise the amount is
        // converted at ExchangeRate and capped: asked 1170, rate 117, currency remaining 50 gives
        // 10.00.
        var currency = currencyAmount ?? (asked == settlement.Remaining ? remaining
            : Math.Min(remaining, decimal.Round(asked / settlement.ExchangeRate!.Value, 2, MidpointRounding.AwayFromZero)));
        var exchanged = settlement.AllocateCurrency(currency, asked, Date, Guid.CreateVersion7(),
            Id, Number, Id);
        // AllocatedAmount grows by the domestic amount the exchange reports as used.
        AllocatedAmount += exchanged.Used;
        return exchanged;
    }

    public void Update(DateOnly date, decimal amount, Guid? customerId, string? customerName, string? description)
    {
        // The date may move only within the same year and month as the current Date.
        if (date.Year != Date.Year || date.Month != Date.Month)
            throw new DomainException("operation_date_other_month", Number);
        if (amount <= 0) throw new DomainException("operation_amount_invalid");
        // The amount is rounded before it is compared with AllocatedAmount, so allocated 40 and a
        // new amount of 39.995 passes as 40.00. Report totals are not changed here;
        // CashReport.Change takes the old and new amounts for that.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount < AllocatedAmount) throw new DomainException("operation_amount_below_allocated", Number, AllocatedAmount);
        // The customer can change only while nothing is allocated, because allocations were
        // matched against the current customer.
        if (customerId != CustomerId && AllocatedAmount > 0)
            throw new DomainException("operation_customer_allocated", Number);

        Date = date;
        Amount = amount;
        CustomerId = customerId;
        CustomerName = customerName;
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
    }

    /// <summary>
    /// Lowers AllocatedAmount, so Unallocated rises by the same amount: allocated 30 and
    /// Release(10) leaves 20.
    /// </summary>
    public void Release(decimal amount) => AllocatedAmount -= amount;
}
