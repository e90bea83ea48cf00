namespace PrileNix.Finance.Contracts;

/// <summary>Create or update a purchase cost document with its lines.</summary>
public sealed class SaveCostDocumentRequest
{
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierTaxId { get; set; }
    public string SupplierNumber { get; set; } = "";
    public DateOnly IssueDate { get; set; }
    public DateOnly? ReceivedDate { get; set; }
    public DateOnly? VatPeriod { get; set; }
    public DateOnly? DueDate { get; set; }
    public string? PaymentMethod { get; set; }
    public string? Description { get; set; }
    /// <summary>Point of sale the cost belongs to.</summary>
    public Guid? PointOfSaleId { get; set; }
    public Guid? CategoryId { get; set; }
    public string? KsefNumber { get; set; }
    public bool SplitPayment { get; set; }
    public CostProofType Proof { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new request holds no lines rather than null.
    /// </summary>
    public List<CostLineRequest> Lines { get; set; } = [];
}

/// <summary>One line of a cost document.</summary>
public sealed class CostLineRequest
{
    public decimal Net { get; set; }
    /// <summary>
    /// A line may arrive without a VAT amount, so readers must handle null separately from an
    /// explicit zero.
    /// </summary>
    public decimal? Vat { get; set; }
    public string VatCode { get; set; } = "23";
    public VatDeduction Deduction { get; set; }
}
