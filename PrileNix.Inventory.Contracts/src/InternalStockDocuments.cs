namespace PrileNix.Inventory.Contracts;

/// <summary>Internal stock document types (PW, RW, LT, PP, BO) and their rules.</summary>
public static class InternalStockDocuments
{
    public static readonly IReadOnlyList<StockMovementType> Types =
    [
        StockMovementType.InternalReceipt,
        StockMovementType.InternalIssue,
        StockMovementType.WriteOff,
        StockMovementType.Repack,
        StockMovementType.OpeningBalance,
    ];

    public static bool IsInternal(StockMovementType type) => Types.Contains(type);

    /// <summary>Incoming types only receive stock, so they have no source warehouse.</summary>
    public static bool IsIncoming(StockMovementType type) =>
        type is StockMovementType.InternalReceipt or StockMovementType.OpeningBalance;

    /// <summary>A write-off needs a reason (protocol); other types take one optionally.</summary>
    public static bool NeedsReason(StockMovementType type) => type == StockMovementType.WriteOff;
}
