/*
 * Carries a short summary of a sales document draft: the customer, line count, net and gross
 * totals, and who changed it last and when.
 */
namespace PrileNix.Sales.Contracts;

public sealed record DocumentDraftSummaryDto(
    Guid Id,
    SalesDocumentType Type,
    string CustomerName,
    int Lines,
    decimal NetTotal,
    decimal GrossTotal,
    DateTimeOffset UpdatedAt,
    string UpdatedBy)
{
    public Guid? CustomerId { get; init; }
    public string? Currency { get; init; }
}
