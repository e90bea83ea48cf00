namespace PrileNix.Sales.Contracts;

/// <summary>
/// Read-model for the order's payments panel. <see cref="Off"/> builds the disabled state
/// with zero totals and no payments.
/// </summary>
public sealed record SalesOrderPaymentsDto(
    bool Enabled,
    Guid OrderId,
    decimal OrderGross,
    decimal Paid,
    decimal ToPay,
    bool Closed,
    IReadOnlyList<SalesOrderPaymentDto> Payments)
{
    /// <summary>
    /// Set outside the positional constructor, so Off and any caller not using an initializer leave
    /// it null; consumers must handle a missing currency.
    /// </summary>
    public string? Currency { get; init; }
    public static SalesOrderPaymentsDto Off(Guid orderId) =>
        new(
            Enabled: false,
            OrderId: orderId,
            OrderGross: 0m,
            Paid: 0m,
            ToPay: 0m,
            Closed: false,
            Payments: Array.Empty<SalesOrderPaymentDto>());
}

/// <summary>One row of the operational payments log.</summary>
public sealed record SalesOrderPaymentDto(
    Guid Id,
    DateOnly Date,
    decimal Amount,
    decimal Remaining,
    string PaymentMethod,
    string? Note,
    bool InvoiceRequested,
    Guid? AdvanceInvoiceId,
    string? AdvanceInvoiceNumber,
    bool NeedsAdvanceInvoice,
    DateOnly AdvanceInvoiceDeadline);
