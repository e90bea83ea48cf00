using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

/// <summary>Общая скидка документа продажи — процент и способ его сочетания со скидкой строки; передаётся на сервер как единое целое, без потери состава.</summary>
public readonly record struct DocumentDiscount(decimal Percent, DiscountCombination Combination)
{
    /// <summary>
    /// Prefer this to default, whose Combination is the enum's zero value, not necessarily
    /// AdditionalSeparate.
    /// </summary>
    public static readonly DocumentDiscount None = new(0, DiscountCombination.Multiplicative);
}
