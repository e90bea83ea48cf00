using System;

namespace PrileNix.Inventory.Contracts;

/// <summary>
/// One counted product — a row of the counting grid.
/// </summary>
public sealed record StocktakingLineDto(
    Guid ProductId,
    string? ProductCode,
    string? ProductName,
    string? UnitCode,
    decimal BookQuantity,
    decimal? CountedQuantity,
    decimal? Difference,
    decimal? LastPrice,
    decimal? Value,
    decimal Reserved,
    bool Added,
    int Counts,
    string? LastCountedBy,
    DateTimeOffset? LastCountedAt);
