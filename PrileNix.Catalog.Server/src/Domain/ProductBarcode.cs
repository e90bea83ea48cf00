using PrileNix.Catalog.Contracts;
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Domain;

/// <summary>
/// One barcode of a product, with a <see cref="Kind"/> per entry.
/// </summary>
public sealed class ProductBarcode : Entity
{
    private ProductBarcode()
    {
    }

    /// <summary>
    /// Arguments are stored as given with no trimming or range check, so callers decide the format
    /// of Code and the value of Quantity.
    /// </summary>
    public ProductBarcode(Guid productId, string code, BarcodeKind kind, decimal quantity)
    {
        ProductId = productId;
        Code = code;
        Kind = kind;
        Quantity = quantity;
    }

    public Guid ProductId { get; private set; }

    public string Code { get; private set; } = "";

    public BarcodeKind Kind { get; private set; }

    /// <summary>Informational package size (e.g. 6 for a box barcode).</summary>
    public decimal Quantity { get; private set; }
}
