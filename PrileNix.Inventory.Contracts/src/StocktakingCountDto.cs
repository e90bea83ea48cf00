using System;
using PrileNix.Contracts;

namespace PrileNix.Inventory.Contracts;

/// <summary>
/// One confirmed count — a scan landing on a line. Quantity is the entry delta;
/// the line itself carries the accumulated count.
/// </summary>
public sealed record StocktakingCountDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    CountMode Mode,
    string UserName,
    DateTimeOffset At);
