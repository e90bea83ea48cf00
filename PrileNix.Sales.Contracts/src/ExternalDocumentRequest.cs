/*
 * Mutable request for a sales document supplied from outside; nullable members may stay unset,
 * while Number starts empty and Lines starts as an empty list.
 */
namespace PrileNix.Sales.Contracts;

public sealed class ExternalDocumentRequest
{
    public SalesDocumentType Type { get; set; }
    public string Number { get; set; } = "";
    public DateOnly? IssueDate { get; set; }
    public Guid? CustomerId { get; set; }
    public PriceBasis? PriceBasis { get; set; }
    public string? PaymentMethod { get; set; }
    public string? KsefNumber { get; set; }
    public bool WithoutKsefNumber { get; set; }
    public string? FiscalPrinterNumber { get; set; }
    public string? Notes { get; set; }
    public List<SalesOrderLineRequest> Lines { get; set; } = [];
}
