/*
 * Carries a saved compensation with a customer snapshot, its status, its creation audit and its
 * line items.
 */
namespace PrileNix.Finance.Contracts;

public sealed record CompensationDto(
    Guid Id,
    string Number,
    Guid CustomerId,
    string CustomerName,
    string CustomerTaxId,
    string CustomerAddress,
    DateOnly Date,
    decimal Total,
    CompensationStatus Status,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DateTimeOffset? WithdrawnAt,
    string? WithdrawnBy,
    IReadOnlyList<CompensationItemDto> Items);
