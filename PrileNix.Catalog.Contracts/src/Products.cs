namespace PrileNix.Catalog.Contracts;

public enum ProductKind
{
    /// <summary>
    /// Goods is 0, so an unset ProductKind reads as Goods.
    /// </summary>
    Goods = 0,

    Service = 1,

    /// <summary>A voucher; the external catalog marks it as such.</summary>
    Voucher = 2
}

public static class Units
{
    public const string Piece = "pcs";
}
