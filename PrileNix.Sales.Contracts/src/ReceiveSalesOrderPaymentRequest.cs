namespace PrileNix.Sales.Contracts;

/// <summary>
/// Body for receiving a payment on an order: amount, optional date, method, note and
/// whether an invoice is requested.
/// </summary>
public sealed class ReceiveSalesOrderPaymentRequest
{
    /// <summary>
    /// The validator requires this to be strictly above zero.
    /// </summary>
    public decimal Amount { get; set; }
    public DateOnly? Date { get; set; }
    public string? PaymentMethod { get; set; }
    public string? Note { get; set; }
    public bool InvoiceRequested { get; set; }
}
