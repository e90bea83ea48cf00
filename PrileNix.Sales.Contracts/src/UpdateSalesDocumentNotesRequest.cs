/*
 * Mutable request body holding notes text, which may be null.
 */
namespace PrileNix.Sales.Contracts;

public sealed class UpdateSalesDocumentNotesRequest
{
    public string? Notes { get; set; }
}
