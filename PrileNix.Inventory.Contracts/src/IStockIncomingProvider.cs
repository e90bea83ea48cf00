namespace PrileNix.Inventory.Contracts;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>Oczekiwane dostawy w granicy kontraktow miedzy modulami.</summary>
public interface IStockIncomingProvider
{
    /// <summary>Zwraca otwarte pozycje zakupow dla wskazanych produktow jednym, ograniczonym zapytaniem.</summary>
    Task<IReadOnlyList<StockIncoming>> GetIncomingAsync(
        IReadOnlyCollection<System.Guid> productIds,
        System.Threading.CancellationToken cancellationToken = default);
}
