using PrileNix.Contracts.Events;

namespace PrileNix.Inventory.Contracts;

/// <summary>
/// Raised after a stocktaking has been approved and its adjustments posted.
/// </summary>
/// <param name="StocktakingId">Stocktaking identifier.</param>
/// <param name="Number">Stocktaking number.</param>
/// <param name="WarehouseId">Warehouse identifier.</param>
/// <param name="Differences">Number of differing lines.</param>
/// <param name="Value">Accounting difference value.</param>
public sealed record StocktakingApprovedEvent(
    System.Guid StocktakingId,
    string Number,
    System.Guid WarehouseId,
    int Differences,
    decimal Value) : DomainEvent;
