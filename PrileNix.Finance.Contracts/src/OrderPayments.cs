namespace PrileNix.Finance.Contracts;

/// <summary>The cashier chooses the x/z register: where the payment lands (in CASH mode).</summary>
public sealed class ReceiveOrderPaymentRequest
{
    /// <summary>
    /// Settable properties with no required members: a field missing from the input keeps its
    /// default, such as zero Amount or false InvoiceRequested.
    /// </summary>
    public Guid RegisterId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>The date of the entry (optional): otherwise the "today" of the branch's jurisdiction.</summary>
    public DateOnly? Date { get; set; }
    /// <summary>Optional comment on the receipt journal.</summary>
    public string? Description { get; set; }
    /// <summary>Acquirer transaction (RRN/approval) on a card payment — to the card receipt.</summary>
    public string? TransactionId { get; set; }
    /// <summary>Card advance: issue/report the advance invoice on the spot.</summary>
    public bool InvoiceRequested { get; set; }
}

/// <summary>Invoice an advance that has no invoice yet (the register was not ready at payment time).</summary>
public sealed class IssueAdvanceInvoiceRequest
{
    public DateOnly? IssueDate { get; set; }
    /// <summary>Advance-entry comment.</summary>
    public string? Notes { get; set; }
}

/// <summary>The cashier chooses the register from which the refund is issued.</summary>
public sealed class RefundOrderPaymentRequest
{
    public Guid RegisterId { get; set; }
    /// <summary>
    /// A plain decimal, so this type itself sets no sign or upper bound on the refund amount.
    /// </summary>
    public decimal Amount { get; set; }
}
