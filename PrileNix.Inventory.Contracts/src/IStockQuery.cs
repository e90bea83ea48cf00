namespace PrileNix.Inventory.Contracts;

/// <summary>
/// Query boundary for external list and widget adapters.
/// </summary>
public interface IStockQuery
{
    /// <summary>Returns non-negative stock snapshots for every supplied product.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<StockSnapshot>> GetStockAsync(
        System.Collections.Generic.IEnumerable<System.Guid> productIds,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Returns immutable warehouse references keyed by warehouse identifier.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<
        System.Guid, WarehouseSnapshot>> GetWarehousesAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Zwraca wydane ilosci produktow z magazynu od wskazanej daty.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<
        System.Guid, decimal>> GetIssuedAsync(System.Guid warehouseId,
        System.DateTimeOffset from, System.Threading.CancellationToken cancellationToken = default);
}
