namespace PrileNix.Sales.Contracts;

/// <summary>
/// Direct sale options.
/// </summary>
public sealed class DirectSaleOptions
{
    /// <summary>
    /// Allow stock below zero.
    /// </summary>
    public bool AllowBelowStock { get; init; }
}

/// <summary>
/// Correction request.
/// </summary>
public sealed record SyvarioCorrectionRequest(
    Guid ReceiptId,
    IReadOnlyDictionary<int, decimal> ExportedQuantities,
    decimal Refunded,
    string Reason);

/// <summary>
/// Correspondence target.
/// </summary>
public sealed record CorrespondenceTarget(
    string Kind,
    Guid Id,
    string Number,
    Guid? CustomerId);
