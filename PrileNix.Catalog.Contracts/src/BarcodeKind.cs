namespace PrileNix.Catalog.Contracts;

/// <summary>
/// Barkodyň görnüşi.
/// </summary>
public enum BarcodeKind
{
    /// <summary>EAN-13.</summary>
    Ean13 = 0,

    /// <summary>EAN-8.</summary>
    Ean8 = 1,

    /// <summary>Öz kody.</summary>
    Own = 2
}
