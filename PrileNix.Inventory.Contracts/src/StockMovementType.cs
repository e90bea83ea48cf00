namespace PrileNix.Inventory.Contracts;

/// <summary>Stock document type.</summary>
public enum StockMovementType
{
    /// <summary>Receipt of stock.</summary>
    Receipt,

    /// <summary>Issue of stock.</summary>
    Issue,

    /// <summary>Transfer between warehouses.</summary>
    Transfer,

    /// <summary>Correction of a previous receipt.</summary>
    ReceiptCorrection,

    /// <summary>Correction of a previous issue.</summary>
    IssueCorrection,

    /// <summary>Internal receipt with cost center.</summary>
    InternalReceipt,

    /// <summary>Internal issue with cost center.</summary>
    InternalIssue,

    /// <summary>Write-off.</summary>
    WriteOff,

    /// <summary>Repack.</summary>
    Repack,

    /// <summary>Opening balance.</summary>
    OpeningBalance
}
