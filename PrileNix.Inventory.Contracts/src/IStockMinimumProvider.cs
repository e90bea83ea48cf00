namespace PrileNix.Inventory.Contracts;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>Odczyt minimalnych ilosci magazynowych.</summary>
public interface IStockMinimumProvider
{
    /// <summary>Zwraca ilosci minimalne dla magazynu.</summary>
    Task<IReadOnlyList<StockMinimum>> GetMinimumsAsync(System.Guid warehouseId, System.Threading.CancellationToken cancellationToken = default);
}
