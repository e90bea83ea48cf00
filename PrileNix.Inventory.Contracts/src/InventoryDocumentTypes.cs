namespace PrileNix.Inventory.Contracts;

/// <summary>Types of manually created stock documents.</summary>
public static class InventoryDocumentTypes
{
    /// <summary>Stock receipt.</summary>
    public const string Receipt = "inventory.receipt";

    /// <summary>Stock issue.</summary>
    public const string Issue = "inventory.issue";

    /// <summary>Stock transfer.</summary>
    public const string Transfer = "inventory.transfer";

    /// <summary>Receipt correction.</summary>
    public const string ReceiptCorrection = "inventory.receipt-correction";

    /// <summary>Issue correction.</summary>
    public const string IssueCorrection = "inventory.issue-correction";

    /// <summary>Internal receipt.</summary>
    public const string InternalReceipt = "inventory.internal-receipt";

    /// <summary>Internal issue.</summary>
    public const string InternalIssue = "inventory.internal-issue";

    /// <summary>Stock write-off.</summary>
    public const string WriteOff = "inventory.write-off";

    /// <summary>Stock repack.</summary>
    public const string Repack = "inventory.repack";

    /// <summary>Opening stock balance.</summary>
    public const string OpeningBalance = "inventory.opening-balance";
}
