/*
 * Immutable snapshot of one document's due, paid and remaining amounts, due date, payment status
 * and chain identifier.
 */
namespace PrileNix.Sales.Contracts;

public sealed record DocumentPaymentState(
    Guid DocumentId,
    decimal Due,
    decimal Paid,
    decimal Remaining,
    DateOnly? DueDate,
    SalesPaymentStatus Status)
{
    // Identyfikator łańcucha; domyślnie równy DocumentId.
    public Guid ChainId { get; init; } = DocumentId;
}
