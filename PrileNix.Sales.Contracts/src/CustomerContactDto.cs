/*
 * Immutable contact person record; only Id and Name are non-nullable.
 */
namespace PrileNix.Sales.Contracts;

public sealed record CustomerContactDto(
    Guid Id,
    string Name,
    string? Position,
    string? Email,
    string? Phone,
    string? Note);
