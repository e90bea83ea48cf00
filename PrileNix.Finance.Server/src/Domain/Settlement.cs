/*
 * Settlement is an aggregate for an amount to be received or paid. It is created from a sales
 * document, cost, accounting note, order payment, deposit or manual entry. Every factory goes
 * through Create, which checks the number, rounds and validates the amount with Positive, and
 * checks the dates with SetDates. Allocations record settled parts: Allocate and AllocateCurrency
 * add one, RemoveAllocation takes one away, and each raises or lowers SettledAmount and then
 * recomputes Status. The update methods check Source first, and most refuse once any allocation
 * exists. InCurrency must be called before any allocation, and after it only AllocateCurrency is
 * accepted. Order payments also raise events and work out whether an advance invoice is still
 * needed.
 */
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Domain;

public sealed partial class Settlement : AggregateRoot
{
    /// <summary>
    /// Backing list for Allocations. SettledAmount and CurrencySettled are kept equal to its sums
    /// because every add or remove also adjusts them.
    /// </summary>
    private readonly List<Allocation> _allocations = new();

    public string Number { get; private set; } = "";
    public string CustomerName { get; private set; } = "";

    private Settlement() { }

    public SettlementKind Kind { get; private set; }

    public SettlementSource Source { get; private set; }

    public Guid? SourceDocumentId { get; private set; }

    public Guid? CustomerId { get; private set; }

    public string? CustomerTaxId { get; private set; }

    public string? Description { get; private set; }

    public DateOnly IssueDate { get; private set; }

    public DateOnly DueDate { get; private set; }

    public string? PaymentMethod { get; private set; }

    public decimal Amount { get; private set; }

    /// <summary>
    /// Running total of allocation Amounts, in the settlement's own amount (not the foreign
    /// currency).
    /// </summary>
    public decimal SettledAmount { get; private set; }

    public SettlementStatus Status { get; private set; }

    public string? Currency { get; private set; }
    public decimal? CurrencyAmount { get; private set; }
    public decimal? CurrencySettled { get; private set; }
    public decimal? ExchangeRate { get; private set; }
    /// <summary>
    /// This is null unless InCurrency has set both CurrencyAmount and CurrencySettled.
    /// </summary>
    public decimal? CurrencyRemaining => CurrencyAmount is { } amount && CurrencySettled is { } settled
        ? amount - settled
        : null;

    /// <summary>
    /// A null currency leaves the settlement unchanged. Otherwise the foreign total is stored as an
    /// absolute, rounded value, and a zero GrossTotal throws through Positive. The method returns
    /// this so it can be chained after a factory.
    /// </summary>
    public Settlement InCurrency(DocumentCurrencyDto? currency)
    {
        if (currency is null)
        {
            return this;
        }

        // The currency figures start at zero settled, so they cannot be set once base-amount
        // allocations already exist.
        if (_allocations.Count > 0)
        {
            throw new DomainException("settlement_has_allocations");
        }

        Currency = currency.Code;
        CurrencyAmount = Positive(Math.Abs(currency.GrossTotal));
        CurrencySettled = 0m;
        ExchangeRate = currency.Rate;
        return this;
    }

    public Guid? PointOfSaleId { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public string? ExternalReference { get; private set; }

    public Guid? AdvanceInvoiceId { get; private set; }

    public string? AdvanceInvoiceNumber { get; private set; }

    public bool InvoiceRequested { get; private set; }

    public DateOnly? AdvanceRemindedOn { get; private set; }

    /// <summary>
    /// The deadline is derived from IssueDate, which for order payments is the payment date.
    /// </summary>
    public DateOnly AdvanceInvoiceDeadline => AdvanceRules.Deadline(IssueDate);

    /// <summary>
    /// All five conditions must hold. The order payment has no linked invoice. Its amount is still
    /// positive after subtracting allocations that carry an OperationId. The customer has a tax ID
    /// or asked for an invoice. No counterpart allocation without an OperationId is dated in the
    /// issue month. Example: an amount of 100 with a refund allocation of 100 gives 0, so no
    /// invoice is needed.
    /// </summary>
    public bool NeedsAdvanceInvoice =>
        Source == SettlementSource.OrderPayment
        && AdvanceInvoiceId is null
        && Amount - _allocations.Where(TiedToSameDocument).Sum(a => a.Amount) > 0m
        && (!string.IsNullOrWhiteSpace(CustomerTaxId) || InvoiceRequested)
        && !_allocations.Any(a => a.OperationId is null
            && a.CounterpartId is not null
            && a.Date.Year == IssueDate.Year
            && a.Date.Month == IssueDate.Month);

    /// <summary>An allocation made by a register operation (a refund of this payment), as the
    /// advance-invoice-due column of the order list counts it.</summary>
    private static bool TiedToSameDocument(Allocation allocation) => allocation.OperationId is not null;

    /// <summary>
    /// Raises an event only for order payments that carry the order's id. For other sources the
    /// call does nothing.
    /// </summary>
    public void ReportOrderPayments(decimal paid)
    {
        if (Source == SettlementSource.OrderPayment && SourceDocumentId is { } orderId)
        {
            Raise(new OrderPaymentsChangedEvent(orderId, paid));
        }
    }

    /// <summary>
    /// Passes both the settlement's own point of sale and the order's point of sale, because they
    /// can differ.
    /// </summary>
    public void ReportOrderPaymentReceived(string? orderNumber, string? paymentMethod, Guid? orderPointOfSaleId, Guid operationId)
    {
        if (Source == SettlementSource.OrderPayment && SourceDocumentId is { } orderId)
        {
            Raise(new OrderPaymentReceivedEvent(Id, orderId, orderNumber, CustomerTaxId, Amount, IssueDate, paymentMethod, PointOfSaleId, orderPointOfSaleId, operationId));
        }
    }

    /// <summary>
    /// An advance invoice can be linked only once. UnlinkAdvanceInvoice must clear the link before
    /// another document can be linked.
    /// </summary>
    public void LinkAdvanceInvoice(Guid documentId, string number)
    {
        if (AdvanceInvoiceId is not null)
        {
            throw new DomainException("advance_invoice_exists");
        }

        AdvanceInvoiceId = documentId;
        AdvanceInvoiceNumber = number;
    }

    public void UnlinkAdvanceInvoice()
    {
        AdvanceInvoiceId = null;
        AdvanceInvoiceNumber = null;
    }

    /// <summary>
    /// Records the day a reminder was sent, with no validation of the date.
    /// </summary>
    public void MarkAdvanceReminded(DateOnly day) => AdvanceRemindedOn = day;

    public IReadOnlyList<Allocation> Allocations => _allocations;

    /// <summary>
    /// Outstanding base amount. It drops to zero when fully settled.
    /// </summary>
    public decimal Remaining => Amount - SettledAmount;

    // ----- יצירה ועדכון -----

    public static Settlement FromDocument(
        Guid documentId,
        string number,
        Guid? customerId,
        string customerName,
        string? taxId,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal amount,
        Guid? pointOfSaleId,
        DateTimeOffset now)
        => Create(SettlementKind.Receivable, number, SettlementSource.SalesDocument, documentId,
            customerId, customerName, taxId, null, issueDate, dueDate, paymentMethod, amount, pointOfSaleId, now);

    /// <summary>
    /// The kind is chosen by sign. For example, a gross of -50 becomes a Payable of 50, and 50
    /// becomes a Receivable of 50.
    /// </summary>
    public static Settlement FromSalesDocument(
        Guid documentId,
        string number,
        Guid? customerId,
        string customerName,
        string? taxId,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal gross,
        Guid? pointOfSaleId,
        DateTimeOffset now)
        => Create(
            gross < 0 ? SettlementKind.Payable : SettlementKind.Receivable, number, SettlementSource.SalesDocument,
            documentId, customerId, customerName, taxId, null, issueDate, dueDate, paymentMethod, Math.Abs(gross), pointOfSaleId, now);

    // ----- תשלום על חשבון הזמנה -----

    public static Settlement OrderPayment(
        Guid orderId,
        string operationNumber,
        Guid customerId,
        string customerName,
        string? taxId,
        string? description,
        DateOnly date,
        decimal amount,
        Guid? pointOfSaleId,
        string? externalReference,
        DateTimeOffset now,
        bool invoiceRequested = false,
        string? paymentMethod = null)
    {
        // An order payment is a Payable that falls due on the day it is made, so issue and due
        // dates are the same.
        var settlement = Create(SettlementKind.Payable, operationNumber, SettlementSource.OrderPayment,
            orderId, customerId, customerName, taxId, description, date, date, paymentMethod, amount, pointOfSaleId, now);
        // A blank reference is stored as null, and any other reference is trimmed.
        settlement.ExternalReference = string.IsNullOrWhiteSpace(externalReference) ? null : externalReference.Trim();
        settlement.InvoiceRequested = invoiceRequested;
        return settlement;
    }

    /// <summary>
    /// A deposit is a Payable due on its issue date, with no payment method.
    /// </summary>
    public static Settlement Deposit(Guid sourceId, string sourceNumber, Guid customerId, string customerName, string? taxId, string? description, DateOnly issueDate, decimal amount, Guid pointOfSaleId, DateTimeOffset now)
        => Create(SettlementKind.Payable, sourceNumber, SettlementSource.Deposit, sourceId,
            customerId, customerName, taxId, description, issueDate, issueDate, null, amount, pointOfSaleId, now);


    // ----- גיליון מהוצאה -----

    public static Settlement FromCost(
        Guid costId,
        string number,
        Guid? supplierId,
        string supplierName,
        string? taxId,
        string? description,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal gross,
        Guid? pointOfSaleId,
        DateTimeOffset now)
        => Create(
            gross < 0 ? SettlementKind.Receivable : SettlementKind.Payable, number,
            SettlementSource.CostDocument, costId, supplierId, supplierName, taxId, description,
            issueDate, dueDate, paymentMethod, Math.Abs(gross), pointOfSaleId, now);

    /// <summary>
    /// This flag is set only through SetSplitPayment, with no checks on Source or allocations.
    /// </summary>
    public bool SplitPayment { get; private set; }
    public void SetSplitPayment(bool splitPayment) => SplitPayment = splitPayment;

    /// <summary>
    /// Once allocations exist, the payment method cannot change, but the point of sale can still be
    /// updated.
    /// </summary>
    public void FollowCost(string? paymentMethod, Guid? pointOfSaleId)
    {
        if (Source != SettlementSource.CostDocument)
        {
            throw new DomainException("settlement_from_document");
        }

        if (paymentMethod != PaymentMethod & _allocations.Count > 0)
        {
            throw new DomainException("cost_paid");
        }

        PaymentMethod = paymentMethod;
        PointOfSaleId = pointOfSaleId;
    }

    /// <summary>
    /// Rewrites a cost settlement before any payment. The amount must already be positive and is
    /// not made absolute, and Kind is not recomputed.
    /// </summary>
    public void UpdateFromCost(
        Guid? supplierId,
        string supplierName,
        string? taxId,
        string? description,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal amount,
        Guid? pointOfSaleId)
    {
        if (Source != SettlementSource.CostDocument)
        {
            throw new DomainException("settlement_from_document");
        }

        if (_allocations.Count > 0)
        {
            throw new DomainException("cost_paid");
        }

        CustomerId = supplierId;
        CustomerName = supplierName;
        CustomerTaxId = taxId;
        Description = Clean(description);
        SetDates(issueDate, dueDate);
        PaymentMethod = paymentMethod;
        Amount = Positive(amount);
        PointOfSaleId = pointOfSaleId;
    }

    /// <summary>
    /// Uses the absolute value of gross, as FromSalesDocument does. Kind stays as it was set at
    /// creation, whatever sign gross now has.
    /// </summary>
    public void UpdateFromSalesDocument(Guid? customerId, string customerName, string? taxId,
        DateOnly issueDate, DateOnly dueDate, string? paymentMethod, decimal gross, Guid? pointOfSaleId)
    {
        if (Source != SettlementSource.SalesDocument)
        {
            throw new DomainException("settlement_from_document");
        }

        if (_allocations.Count > 0)
        {
            throw new DomainException("document_paid", Number);
        }

        CustomerId = customerId;
        CustomerName = customerName;
        CustomerTaxId = taxId;
        SetDates(issueDate, dueDate);
        PaymentMethod = paymentMethod;
        Amount = Positive(Math.Abs(gross));
        PointOfSaleId = pointOfSaleId;
    }

    /// <summary>
    /// Unlike UpdateFromSalesDocument, this works even after allocations exist, because it leaves
    /// Amount untouched.
    /// </summary>
    public void ChangePaidBuyer(Guid? customerId, string customerName, string? taxId,
        DateOnly issueDate, DateOnly dueDate, string? paymentMethod, Guid? pointOfSaleId)
    {
        if (Source != SettlementSource.SalesDocument)
        {
            throw new DomainException("settlement_from_document");
        }

        CustomerId = customerId;
        CustomerName = customerName;
        CustomerTaxId = taxId;
        SetDates(issueDate, dueDate);
        PaymentMethod = paymentMethod;
        PointOfSaleId = pointOfSaleId;
    }

    /// <summary>
    /// Changing the tax ID here can change NeedsAdvanceInvoice.
    /// </summary>
    public void ChangeOrderPaymentBuyer(Guid? customerId, string customerName, string? taxId)
    {
        if (Source != SettlementSource.OrderPayment)
        {
            throw new DomainException("order_payment_unknown");
        }

        CustomerId = customerId;
        CustomerName = customerName;
        CustomerTaxId = taxId;
    }

    // ----- גיליון מהודעת זיכוי/חיוב -----

    public static Settlement FromNote(Guid noteId, AccountingNoteKind kind, string number, Guid customerId,
        string customerName, string? taxId, string? description, DateOnly issueDate, DateOnly dueDate,
        string? paymentMethod, decimal amount, Guid? pointOfSaleId, DateTimeOffset now)
        => Create(kind == AccountingNoteKind.Debit ? SettlementKind.Receivable : SettlementKind.Payable,
            number, SettlementSource.AccountingNote, noteId, customerId, customerName, taxId, description,
            issueDate, dueDate, paymentMethod, amount, pointOfSaleId, now);

    /// <summary>
    /// Same guard as UpdateFromCost: only note-sourced settlements with no allocations can be
    /// updated.
    /// </summary>
    public void UpdateFromNote(Guid customerId, string customerName, string? taxId, string? description,
        DateOnly issueDate, DateOnly dueDate, string? paymentMethod, decimal amount, Guid? pointOfSaleId)
    {
        if (Source != SettlementSource.AccountingNote)
        {
            throw new DomainException("settlement_from_document");
        }

        if (_allocations.Count > 0)
        {
            throw new DomainException("note_paid");
        }

        CustomerId = customerId;
        CustomerName = customerName;
        CustomerTaxId = taxId;
        Description = Clean(description);
        SetDates(issueDate, dueDate);
        PaymentMethod = paymentMethod;
        Amount = Positive(amount);
        PointOfSaleId = pointOfSaleId;
    }

    // ----- גיליון ידני -----

    public static Settlement Manual(
        SettlementKind kind,
        string number,
        Guid? customerId,
        string customerName,
        string? taxId,
        string? description,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal amount,
        DateTimeOffset now)
        => Create(
            kind, number, SettlementSource.Manual, null,
            customerId, customerName, taxId, description,
            issueDate, dueDate, paymentMethod, amount, null, now);

    /// <summary>
    /// Only manual settlements with no allocations can be updated, and RequireEditable enforces
    /// both.
    /// </summary>
    public void Update(Guid? customerId, string customerName, string? taxId, string? description,
        DateOnly issueDate, DateOnly dueDate, string? paymentMethod, decimal amount)
    {
        RequireEditable();
        CustomerId = customerId;
        CustomerName = customerName;
        CustomerTaxId = taxId;
        Description = Clean(description);
        SetDates(issueDate, dueDate);
        PaymentMethod = paymentMethod;
        Amount = Positive(amount);
    }

    /// <summary>
    /// The amount may change while allocations exist, as long as it stays at or above
    /// SettledAmount. For example, with 60 settled, lowering the amount to 60 is accepted and the
    /// status becomes Settled.
    /// </summary>
    public void ChangeOrderPayment(decimal amount, DateOnly date, string? description)
    {
        if (Source != SettlementSource.OrderPayment)
        {
            throw new DomainException("order_payment_unknown");
        }

        amount = Positive(amount);
        if (amount < SettledAmount)
        {
            throw new DomainException("settlement_overpaid", Number, amount);
        }

        Amount = amount;
        // A blank description keeps the existing one instead of clearing it.
        Description = Clean(description) ?? Description;
        SetDates(date, date);
        UpdateStatus();
    }

    /// <summary>
    /// Throws unless the settlement is manual and has no allocations. It is public so callers can
    /// check before making changes.
    /// </summary>
    public void RequireEditable()
    {
        if (Source != SettlementSource.Manual)
        {
            throw new DomainException("settlement_from_document");
        }

        if (_allocations.Count > 0)
        {
            throw new DomainException("settlement_has_allocations");
        }
    }

    // ----- הקצאה -----

    public Allocation Allocate(decimal amount, DateOnly date, Guid group, Guid? counterpartId, string? counterpartNumber, Guid? operationId = null)
    {
        // A currency settlement must be paid through AllocateCurrency so that the foreign totals
        // stay in step.
        if (Currency is not null)
        {
            throw new DomainException("settlement_in_currency", Number, Currency);
        }

        // Rounding happens before the check. With Remaining at 40.00, an amount of 40.004 becomes
        // 40.00 and is accepted.
        amount = Positive(amount);
        if (amount > Remaining)
        {
            throw new DomainException("settlement_overpaid", Number, Remaining);
        }

        var allocation = new Allocation(Id, amount, date, group, counterpartId, counterpartNumber, operationId);
        _allocations.Add(allocation);
        SettledAmount += amount;
        UpdateStatus();
        return allocation;
    }

    /// <summary>
    /// The amount is in the foreign currency and is converted to the base amount in proportion.
    /// Optional paid is stored on the allocation as PaidAmount.
    /// </summary>
    public Allocation AllocateCurrency(decimal amount, decimal? paid, DateOnly date, Guid group, Guid? counterpartId, string? counterpartNumber, Guid? operationId = null)
    {
        if (Currency is null || CurrencyRemaining is not { } curRemaining)
        {
            throw new DomainException("settlement_not_in_currency", Number);
        }

        amount = Positive(amount);
        if (amount > curRemaining)
        {
            throw new DomainException("settlement_overpaid", Number, curRemaining);
        }

        // Example: Amount 430.00, CurrencyAmount 100, allocating 25 gives 430 × 25 / 100 = 107.50,
        // capped at Remaining. The allocation that clears the foreign balance takes all of
        // Remaining, so no rounding remainder is left open.
        var converted = amount == curRemaining
            ? Remaining
            : Math.Min(Remaining, Math.Round(Amount * amount / CurrencyAmount!.Value, 2, MidpointRounding.AwayFromZero));

        var allocation = new Allocation(Id, converted, date, group, counterpartId, counterpartNumber, operationId)
        {
            CurrencyAmount = amount,
            PaidAmount = paid,
        };
        _allocations.Add(allocation);
        SettledAmount += converted;
        // CurrencySettled is non-null here because CurrencyRemaining was non-null.
        CurrencySettled += amount;
        UpdateStatus();
        return allocation;
    }

    /// <summary>
    /// An unknown id throws NotFoundException. Otherwise the allocation's base amount, and its
    /// currency amount if any, are subtracted before the status is recomputed.
    /// </summary>
    public void RemoveAllocation(Guid allocationId)
    {
        var allocation = _allocations.SingleOrDefault(a => a.Id == allocationId)
            ?? throw new NotFoundException(nameof(Allocation), allocationId);

        _allocations.Remove(allocation);
        SettledAmount -= allocation.Amount;
        // For a settlement without currency, CurrencySettled is null, and the lifted subtraction
        // leaves it null.
        CurrencySettled -= allocation.CurrencyAmount ?? 0m;
        UpdateStatus();
    }

    /// <summary>מספר ימי פיגור (מ-DueDate).</summary>
    public int DaysOverdue(DateOnly today)
        => Status == SettlementStatus.Settled || DueDate >= today
            ? 0
            : today.DayNumber - DueDate.DayNumber;

    // ----- מפעלים -----

    private static Settlement Create(
        SettlementKind kind,
        string number,
        SettlementSource source,
        Guid? documentId,
        Guid? customerId,
        string customerName,
        string? taxId,
        string? description,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        decimal amount,
        Guid? pointOfSaleId,
        DateTimeOffset now)
    {
        // Guard.NotEmpty checks the number, and Positive checks the amount. Every new settlement
        // starts Open.
        var settlement = new Settlement
        {
            Kind = kind,
            Number = Guard.NotEmpty(number, nameof(Number)),
            Source = source,
            SourceDocumentId = documentId,
            CustomerId = customerId,
            CustomerName = customerName,
            CustomerTaxId = taxId,
            Description = Clean(description),
            PaymentMethod = paymentMethod,
            Amount = Positive(amount),
            Status = SettlementStatus.Open,
            PointOfSaleId = pointOfSaleId,
            CreatedAt = now,
        };
        // The dates are set after the initializer so that a due date before the issue date throws.
        settlement.SetDates(issueDate, dueDate);
        return settlement;
    }

    /// <summary>
    /// A due date equal to the issue date is allowed.
    /// </summary>
    private void SetDates(DateOnly issueDate, DateOnly dueDate)
    {
        if (dueDate < issueDate)
        {
            throw new DomainException("settlement_due_before_issue");
        }

        IssueDate = issueDate;
        DueDate = dueDate;
    }

    /// <summary>
    /// Open when nothing is settled in either amount. PartiallySettled while any base or foreign
    /// balance remains. Otherwise Settled. When there is no currency, CurrencyRemaining is null and
    /// the comparison is false, so only the base amounts decide the status.
    /// </summary>
    private void UpdateStatus()
    {
        Status = SettledAmount == 0m && (CurrencySettled is null or 0m)
            ? SettlementStatus.Open
            : SettledAmount < Amount || CurrencyRemaining > 0m
                ? SettlementStatus.PartiallySettled
                : SettlementStatus.Settled;
    }

    // ----- עזר -----

    private static decimal Positive(decimal amount)
    {
        // Zero and negative amounts are rejected. Valid amounts are rounded away from zero to two
        // places, so 10.005 becomes 10.01.
        if (amount <= 0m)
        {
            throw new DomainException("settlement_amount_invalid");
        }

        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// One settled part of a settlement. Amount is in the base amount, and CurrencyAmount and
/// PaidAmount are set only by AllocateCurrency.
/// </summary>
public sealed class Allocation : Entity
{
    private Allocation() { }

    /// <summary>
    /// The constructor is internal, so allocations are created within the assembly, here by
    /// Settlement's allocate methods.
    /// </summary>
    internal Allocation(Guid settlementId, decimal amount, DateOnly date, Guid group, Guid? counterpartId, string? counterpartNumber, Guid? operationId)
    {
        OperationId = operationId;
        SettlementId = settlementId;
        Amount = amount;
        Date = date;
        Group = group;
        CounterpartId = counterpartId;
        CounterpartNumber = counterpartNumber;
    }

    public Guid SettlementId { get; private set; }
    public decimal Amount { get; private set; }

    public decimal? CurrencyAmount { get; internal init; }

    public decimal? PaidAmount { get; internal init; }

    /// <summary>
    /// Returns the paid amount when AllocateCurrency recorded one, and otherwise the base Amount.
    /// </summary>
    public decimal Used => PaidAmount ?? Amount;
    public DateOnly Date { get; private set; }
    public Guid Group { get; private set; }
    public Guid? CounterpartId { get; private set; }
    public string? CounterpartNumber { get; private set; }

    /// <summary>
    /// A non-null value marks an allocation made by a register operation. TiedToSameDocument and
    /// NeedsAdvanceInvoice both check it.
    /// </summary>
    public Guid? OperationId { get; private set; }
}
