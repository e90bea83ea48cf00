namespace PrileNix.Sales.Contracts;

/// <summary>Refund body.</summary>
public sealed class RefundSalesOrderPaymentRequest
{
    /// <summary>
    /// Positive even for a refund; the validator rejects zero and negative values.
    /// </summary>
    public decimal Amount { get; set; }
    public DateOnly? Date { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Issue an advance (zaliczkowa) invoice.
/// </summary>
public sealed class IssueSalesAdvanceRequest
{
    public DateOnly? IssueDate { get; set; }
    public string? Notes { get; set; }
}
