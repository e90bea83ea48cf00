namespace PrileNix.Inventory.Contracts;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Document edit, delete, and line lookup contract.</summary>
public interface IStockDocumentChanges
{
    /// <summary>Replaces posted quantities while keeping balances atomically consistent.</summary>
    Task ChangeAsync(Guid movementId, IReadOnlyCollection<StockQuantity> lines, IReadOnlyDictionary<Guid, decimal> prices,
        string note, CancellationToken cancellationToken = default);

    /// <summary>Marks document as deleted after successful balance rollback.</summary>
    Task DeleteAsync(Guid movementId, CancellationToken cancellationToken = default);

    /// <summary>Returns posted lines for report and integration use.</summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<StockQuantity>>> GetLinesAsync(IEnumerable<Guid> movementIds,
        CancellationToken cancellationToken = default);
}
