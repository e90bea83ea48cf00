using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;

namespace PrileNix.Catalog.Contracts;

/// <summary>Minimální projekce produktu pro sales/stock. Ceny PŘED slevou; <c>NetPrice</c> je
/// základna ceníku. Snapshot se bere v momentu sepsání (price snapshot).</summary>
public sealed record ProductSnapshot(Guid Id, string Code, string Name, string UnitCode,
    decimal NetPrice, decimal VatRate, bool IsActive, string VatCode = "",
    ProductKind Kind = ProductKind.Goods)
{
    /// <summary>
    /// Kind defaults to Goods, so a snapshot built without a kind never counts as a service.
    /// </summary>
    public bool IsService => Kind == ProductKind.Service;

    /// <summary>Kódy produktu (výchozí žádné).</summary>
    public ProductCodes Codes { get; init; } = ProductCodes.None;

    /// <summary>
    /// The product's own purchase code and rate apply only when both are set; if either is null,
    /// PurchaseVat falls back to the price-list code and rate.
    /// </summary>
    public string? PurchaseVatCode { get; init; }
    public decimal? PurchaseVatRate { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so a snapshot built without currency prices never returns
    /// null here.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> CurrencyPrices { get; init; } = new Dictionary<string, decimal>();

    /// <summary>VAT při výkupu: vlastní kód a sazba produktu, jinak kód a sazba z ceníku.</summary>
    public (string Code, decimal Percent) PurchaseVat =>
        PurchaseVatCode is not null && PurchaseVatRate is not null
            ? (PurchaseVatCode, PurchaseVatRate.Value)
            : (DictionaryRules.VatCodeOf(VatCode, VatRate), VatRate);
}

/// <summary>Leaf kategorie pro snapshot na řádku dokladu — navazuje na <c>ProductSnapshot</c>;
/// <c>Path</c> je celá cesta kategorie.</summary>
public sealed record CategoryLeaf(Guid Id, string Path);

/// <summary>Sdílená pravidla katalogu: délky textů, limity kódů a obrázků a přeložitelné texty.</summary>
public static class CatalogRules
{
    /// <summary>
    /// The product name limit of 200 is written inline in ProductFields, so product and category
    /// names can differ in allowed length.
    /// </summary>
    public const int MaxCategoryNameLength = 100;
    public const int MaxShortDescriptionLength = 500;
    public const int MaxDescriptionLength = 20000;
    public const int MaxAltTextLength = 200;

    /// <summary>Nejvyšší počet kódů na jednom produktu.</summary>
    public const int MaxBarcodes = 20;

    /// <summary>Nejvyšší počet obrázků na jednom produktu.</summary>
    public const int MaxImages = 20;

    /// <summary>Horní hrana délky jednotlivého kódu.</summary>
    public const int MaxBarcodeLength = 32;

    /// <summary>Výchozí kategorie pro produkty bez zařazení.</summary>
    public static readonly Guid UncategorizedId = new("0195f000-0000-7000-8000-000000000057");

    /// <summary>Oddělovač úrovní cesty v cache/zobrazení.</summary>
    public const string PathSeparator = " › ";

    /// <summary>Nejvyšší povolená tolerance množství (%).</summary>
    public static readonly decimal MaxShipmentTolerance = 100m;

    /// <summary>Přeložitelné texty produktu — seznam stojí jen tady.</summary>
    public static readonly IReadOnlyList<TranslatableField> ProductFields =
    [
        new("name", "Common.Name", 200, false),
        new("shortDescription", "Catalog.Product.ShortDescription", MaxShortDescriptionLength, true),
        new("description", "Catalog.Product.Description", MaxDescriptionLength, true),
    ];

    /// <summary>
    /// The category name uses MaxCategoryNameLength, while the product name carries its own limit
    /// of 200.
    /// </summary>
    public static readonly IReadOnlyList<TranslatableField> CategoryFields =
    [
        new("name", "Common.Name", MaxCategoryNameLength, false),
    ];
}
