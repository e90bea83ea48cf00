/*
 * Immutable record describing one reservation: a product quantity held in a warehouse for a
 * referenced item, optionally expiring.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record ReservationDto(
    Guid Id,
    Guid WarehouseId,
    string WarehouseCode,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    string ReferenceType,
    Guid ReferenceId,
    DateTimeOffset CreatedAt,
    string? ReferenceNumber = null,
    DateTimeOffset? ExpiresAt = null);
