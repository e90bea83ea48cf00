using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;

namespace PrileNix.Sales.Client.Lines;

/// <summary>Вывод и однократное заполнение дополнительных полей строки чека по присланным описаниям.</summary>
public static class LineFields
{
    /// <summary>
    /// Must equal the related entity named in a field's applicability condition. A field with no
    /// condition always applies; otherwise the product needs a non-blank value under the field key.
    /// </summary>
    public const string ProductEntity = "catalog.product";

    /// <summary>Применимо ли поле к товару по присланному условию применимости.</summary>
    public static bool Applies(CustomFieldDto field, LineProduct? product) => field.AppliesWhen is not { } c || (c.RelatedEntity == ProductEntity && product?.CustomFields is not null && !string.IsNullOrWhiteSpace(product.CustomFields.GetValueOrDefault(c.FieldKey)));
}
