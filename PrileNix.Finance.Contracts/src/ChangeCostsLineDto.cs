/*
 * Describes one document in a bulk cost change, with its current supplier, dates and category; a
 * non-null Problem makes the line count as skipped.
 */
namespace PrileNix.Finance.Contracts;

public sealed record ChangeCostsLineDto(
    Guid Id,
    string Number,
    string? SupplierName,
    string? SupplierNumber,
    DateOnly IssueDate,
    DateOnly ReceivedDate,
    DateOnly VatPeriod,
    string? CategoryName,
    string? PaymentMethod,
    string? PointOfSaleName,
    string? Problem)
{
    /// <summary>True when <see cref="Problem" /> is set.</summary>
    public bool Skipped => Problem is not null;
}
