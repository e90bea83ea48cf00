namespace PrileNix.Sales.Contracts;

/// <summary>
/// Quantity missing for a product in a warehouse.
/// </summary>
public sealed record SalesShortage(Guid ProductId, Guid WarehouseId, decimal Missing, int Orders);
