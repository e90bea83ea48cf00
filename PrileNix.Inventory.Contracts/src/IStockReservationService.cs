namespace PrileNix.Inventory.Contracts;

using System.Threading.Tasks;

/// <summary>Operacje tworzenia, zwalniania i konsumowania rezerwacji ilosci magazynowych.</summary>
public interface IStockReservationService
{
    /// <summary>Bezkolizyjnie zarezerwuj ilosci albo zakoncz wywolanie bez zmian.</summary>
    Task ReserveAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Rezerwuje dostepna ilosc i zwraca wiersze, ktore nie zmiescily sie w stanie magazynowym.</summary>
    Task<System.Collections.Generic.IReadOnlyList<StockReservationResult>> ReserveAvailableAsync(
        StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        System.DateTimeOffset? expiresAt, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Przedluza lub usuwa limit czasu wszystkich wierszy rezerwacji.</summary>
    Task ExtendAsync(StockReference reference, System.DateTimeOffset? expiresAt,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Zwalnia aktywne wiersze tylko dla wskazanych produktow.</summary>
    Task ReleaseProductsAsync(StockReference reference,
        System.Collections.Generic.IReadOnlyCollection<System.Guid> productIds,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Zwraca wszystkie wiersze rezerwacji niezaleznie od statusu.</summary>
    Task<System.Collections.Generic.IReadOnlyList<StockReservationSnapshot>> GetReservationsAsync(
        StockReference reference, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Zwalnia wszystkie aktywne niewykorzystane ilosci dokumentu.</summary>
    Task ReleaseAsync(StockReference reference, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Konsumuje aktywne rezerwacje, wydaje pozostala ilosc i zapisuje referencje w jednej transakcji.</summary>
    Task<IssuedStock> IssueReservedAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        string note = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Wydaje ilosc i zapisuje referencje w jednej transakcji.</summary>
    Task<IssuedStock> IssueAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        string note = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Issues quantities even when the source stock contains too little quantity or is empty.</summary>
    Task<IssuedStock> IssueBelowStockAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        string note = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Przyjmuje ilosci jako dokument PZ z referencja i komentarzem.</summary>
    Task<IssuedStock> ReceiveAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, decimal> prices,
        string note = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Przyjmuje zwrot jako osobny dokument zwiazany z referencja.</summary>
    Task<IssuedStock> ReturnAsync(StockReference reference, System.Guid warehouseId,
        System.Collections.Generic.IReadOnlyCollection<StockQuantity> quantities,
        string note = null, System.Threading.CancellationToken cancellationToken = default);
}
