namespace PrileNix.Inventory.Contracts;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Public stock-correction command contract.</summary>
public interface IStockCorrections
{
    /// <summary>Corrects selected lines of original receipt.</summary>
    Task<ReceiptCorrectionResult> CorrectReceiptAsync(Guid receiptId,
        IReadOnlyCollection<ReceiptCorrectionLine> lines, StockReference reference, string note = null, CancellationToken cancellationToken = default);

    /// <summary>Returns issue quantities into original warehouse.</summary>
    Task<IssueCorrectionResult> CorrectIssuesAsync(IReadOnlyCollection<StockReference> issuedFor,
        Guid warehouseId, IReadOnlyCollection<StockQuantity> returned, StockReference reference, string note = null,
        CancellationToken cancellationToken = default);
}
