/*
 * Defines the shape of an issued sales document and two request types that lead to one. The first
 * request picks a document type and issue options. The second also carries the lines, customer,
 * payment, pricing and currency of a direct sale. Amounts are decimals, sale and service-period
 * dates are date-only values, and optional fields stay null when the caller does not supply them.
 */
namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentDto(
    Guid Id,
    string Number,
    SalesDocumentType Type,
    Guid? OrderId,
    string OrderNumber,
    string CustomerName,
    string? CustomerTaxId,
    DateTimeOffset IssuedAt,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal)
{
    public string? PointOfSaleCode { get; init; }
}

public sealed class IssueDocumentRequest
{
    public SalesDocumentType Type { get; set; }
    public string? ExemptionBasis { get; set; }
    public Guid? PointOfSaleId { get; set; }

    public string? Notes { get; set; }

    public DateOnly? SoldOn { get; set; }

    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }

    public decimal? ExchangeRate { get; set; }

    public bool SplitPayment { get; set; }
}

public sealed class DirectSaleRequest
{
    /// <summary>
    /// An object created without setting Type is a receipt.
    /// </summary>
    public SalesDocumentType Type { get; set; } = SalesDocumentType.Receipt;
    /// <summary>
    /// Starts as an empty list, so lines can be added or counted without a null check.
    /// </summary>
    public List<SalesOrderLineRequest> Lines { get; set; } = new();
    public Guid? ReceiptPrinterId { get; set; }
    public Guid? RecipientId { get; set; }

    public string? ExemptionBasis { get; set; }

    public Guid? CustomerId { get; set; }

    public Guid? PointOfSaleId { get; set; }

    public Guid? WarehouseId { get; set; }

    public string? PaymentMethod { get; set; }
    public decimal? PaidAmount { get; set; }
    public DateOnly? IssueDate { get; set; }
    public DateOnly? DueDate { get; set; }

    public string? CustomerOrderNumber { get; set; }

    public decimal? DiscountPercent { get; set; }
    public PriceBasis? PriceBasis { get; set; }

    public string? Notes { get; set; }

    public DateOnly? SoldOn { get; set; }
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }

    public string? Currency { get; set; }

    public decimal? ExchangeRate
    { get; set; }

    public bool SplitPayment
    { get; set; }

    /// <summary>
    /// Flags and Extensions start empty rather than null. This contract gives no meaning to their
    /// keys or values.
    /// </summary>
    public List<string> Flags { get; set; } = new();
    public Dictionary<string, string> Extensions { get; set; } = new();
}
