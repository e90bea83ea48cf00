/*
 * One product line of an internal document request.
 */
namespace PrileNix.Inventory.Contracts;

public sealed class InternalDocumentLineRequest
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Quantity starts at 1 unless the caller sets it.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public decimal? UnitPrice { get; set; }
    public bool Incoming { get; set; }
}
