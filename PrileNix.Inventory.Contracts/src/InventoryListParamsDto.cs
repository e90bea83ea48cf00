/*
 * Declares immutable positional records that carry inventory data: link options, expected incoming
 * stock, warehouse owners and stocktaking summaries. As records, they compare by value rather than
 * by reference.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Inventory.Contracts;

public sealed record InternalLinkOption(
    Guid Id,
    string Name);

/// <summary>
/// ExpectedDate is nullable, so an incoming stock entry can exist without a date.
/// </summary>
public sealed record StockIncoming(
    Guid ProductId,
    Guid WarehouseId,
    decimal Quantity,
    DateOnly? ExpectedDate);

public sealed record WarehouseOwner(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    IReadOnlyList<Guid> WarehouseIds);

public sealed record StocktakingSummaryDto(
    Guid Id,
    string Number,
    Guid WarehouseId,
    string WarehouseCode,
    StocktakingKind Kind,
    StocktakingStatus Status,
    DateTimeOffset OpenedAt,
    string OpenedBy,
    int Lines,
    int Counted,
    int Differences,
    decimal DifferenceValue);
