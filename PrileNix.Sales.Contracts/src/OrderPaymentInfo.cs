namespace PrileNix.Sales.Contracts;

/// <summary>
/// Plačilo pri naročilu — vpisano plačilo,
/// neplačan znesek in povezava na predračun za predplačilo.
/// </summary>
public sealed record OrderPaymentInfo(
    Guid PaymentId,
    DateOnly ReceivedOn,
    decimal Amount,
    decimal Remaining,
    Guid? AdvanceInvoiceId)
{
    /// <summary>
    /// Null unless set in an initializer, yet still part of record equality.
    /// </summary>
    public string? PaymentMethod { get; init; }
}
