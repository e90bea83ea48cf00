namespace PrileNix.Finance.Contracts;

/// <summary>A document imported from Onec as a payment document, for seeding the installment
/// ledger.</summary>
public sealed record ImportedSettlement(
    Guid DocumentId,
    string? Number,
    Guid? CustomerId,
    string? CustomerName,
    string? TaxId,
    DateOnly IssueDate,
    DateOnly DueDate,
    string? PaymentMethod,
    decimal Remaining,
    string? Description = null);

/// <summary>An open commercial document from Onec: currency and currency remainder are carried along.</summary>
public sealed record ImportedOpenSettlement(
    string? Number,
    Guid? CustomerId,
    string? CustomerName,
    string? TaxId,
    DateOnly IssueDate,
    DateOnly DueDate,
    string? PaymentMethod,
    decimal Remaining,
    string? Description = null)
{
    /// <summary>
    /// Not among the positional parameters, so these are set only through an object initializer.
    /// Otherwise Currency stays null and CurrencyRemaining 0. Both still count in record equality.
    /// </summary>
    public string? Currency { get; init; }
    public decimal CurrencyRemaining { get; init; }
}
