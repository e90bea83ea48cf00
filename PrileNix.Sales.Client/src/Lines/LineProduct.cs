namespace PrileNix.Sales.Client.Lines;

/// <summary>
/// Label matching is a culture-aware substring test, but a barcode must match whole, ignoring case;
/// when Barcodes is null, only the label is searched.
/// </summary>
public sealed record LineProduct(Guid Id, string Code, string Name, decimal NetPrice, decimal VatRate, bool IsActive, IReadOnlyDictionary<string, string>? CustomFields = null, string? VatCode = null, IReadOnlyList<string>? Barcodes = null)
{
    /// <summary>Отображаемая подпись — «Код – Наименование».</summary>
    public string Label => $"{Code} – {Name}";

    /// <summary>Совпадает ли товар с текстом ввода для автодополнения — по наименованию или штрихкоду.</summary>
    public static bool Matches(LineProduct product, string text) => product.Label.Contains(text, StringComparison.CurrentCultureIgnoreCase) || (product.Barcodes?.Contains(text, StringComparer.OrdinalIgnoreCase) ?? false);
    /// <summary>
    /// Defaults to an empty map, so lookups need no null check; record equality compares this map
    /// by reference, not by content.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> CurrencyPrices { get; init; } = new Dictionary<string, decimal>();

    /// <summary>Приложение 15 к Правилам ЕАЭС: продажа по документам покупателя, без кнопки возврата.</summary>
    public bool Annex15 { get; init; }
}
