/*
 * Defines the product aggregate and keeps its state valid through setters that trim, bound or
 * reject input with domain error codes. Prices in each currency, custom fields and translations
 * are stored as JSON strings. Classification codes are checked by CatalogCodes before they are
 * assigned.
 */
using System.Text.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Domain;

public sealed class Product : AggregateRoot
{
    public string Code { get; private set; } = "";

    public string Name { get; private set; } = "";

    public string UnitCode { get; private set; } = "pcs";

    public string VatCode { get; private set; } = "";

    public decimal NetPrice { get; private set; }

    public decimal VatRate { get; private set; }

    // domyślna stawka przy przyjęciu zakupu (własna warstwa niezależna od sprzedaży)
    public string? PurchaseVatCode { get; private set; }

    public decimal? PurchaseVatRate { get; private set; }

    /// <summary>JSON słownika cen <c>kod waluty -> cena</c>.</summary>
    public string CurrencyPrices { get; private set; } = "{}";

    /// <summary>JSON wartości własnych pól (<c>pole.code -> wartość</c>).</summary>
    public string CustomFields { get; private set; } = "{}";

    public string ShortDescription { get; private set; } = "";

    public string Description { get; private set; } = "";

    /// <summary>JSON <c>kod języka -> tłumaczenie</c>.</summary>
    public string Translations { get; private set; } = "{}";

    public bool IsActive { get; private set; }

    /// <summary>Rodzaj pozycji.</summary>
    public ProductKind Kind { get; private set; }

    public string Gtu { get; private set; }

    public string Cn { get; private set; }

    public string Pkwiu { get; private set; }

    public bool Annex15 { get; private set; }

    /// <summary>
    /// A new ProductCodes value is built on each read from the three code fields and the Annex15
    /// flag.
    /// </summary>
    public ProductCodes Codes => new(Gtu, Cn, Pkwiu) { Annex15 = Annex15 };

    /// <summary>Kody klasyfikacyjne (GTU/CN/PKWiU); zła forma odrzucana kodem błędu.</summary>
    public void SetCodes(string? gtu, string? cn, string? pkwiu)
    {
        (Gtu, Cn, Pkwiu) = CatalogCodes.Check(gtu, cn, pkwiu);
    }

    /// <summary>Załącznik nr 15.</summary>
    public void SetAnnex15(bool annex15) => Annex15 = annex15;

    public void SetKind(ProductKind kind)
    {
        // This rejects values outside the enum's named members, such as an integer cast to
        // ProductKind.
        if (!Enum.IsDefined(kind))
            throw new DomainException("product_kind_invalid");

        Kind = kind;
    }

    public void SetCustomFields(string json) => CustomFields = json;

    public bool External { get; private set; }

    /// <summary>
    /// The short description is limited to 500 characters and the long description to 20000, both
    /// measured after trimming. A null translations argument is stored as "{}".
    /// </summary>
    public void SetContent(string? shortDescription, string? description, string? translations, bool external)
    {
        ShortDescription = Limit(shortDescription, 500, "product_short_description_too_long");
        Description = Limit(description, 20000, "product_description_too_long");
        Translations = translations ?? "{}";
        External = external;
    }

    public void SetExternal(bool external) => External = external;

    /// <summary>
    /// A null input becomes an empty string, and the length is checked after trimming, so
    /// surrounding spaces do not count toward max. Text of 501 characters throws with 500 as the
    /// error argument.
    /// </summary>
    private static string Limit(string? text, int max, string error)
    {
        text = (text ?? "").Trim();
        if (text.Length > max) throw new DomainException(error, max);
        return text;
    }

    private Product()
    { }

    /// <summary>
    /// The code is stored upper-cased, and a new product starts active with no explicit VAT code.
    /// </summary>
    public Product(string code, string name, string unitCode, decimal netPrice, decimal vatRate)
    {
        Code = Guard.NotEmpty(code, nameof(Code)).ToUpperInvariant();
        Update(name, unitCode, netPrice, vatRate, true);
    }

    public void Update(string name, string unitCode, decimal netPrice, decimal vatRate, bool isActive, string? vatCode = null)
    {
        // VatCode is recomputed on every call from the optional code and the rate, so a caller
        // that omits vatCode lets DictionaryRules derive it from vatRate.
        VatCode = DictionaryRules.VatCodeOf(vatCode, vatRate);

        Name = Guard.NotEmpty(name, nameof(Name));
        UnitCode = Guard.NotEmpty(unitCode, nameof(UnitCode));
        NetPrice = Guard.NotNegative(netPrice, nameof(NetPrice));
        VatRate = Guard.NotNegative(vatRate, nameof(VatRate));
        IsActive = isActive;
    }

    /// <summary>Domyślna stawka zakupu – pusty <paramref name="code"/> zdejmuje ją.</summary>
    public void SetPurchaseVat(string? code, decimal? rate)
    {
        // A null, empty or whitespace code clears both the code and the rate, whatever rate is
        // passed.
        if (string.IsNullOrWhiteSpace(code))
        {
            PurchaseVatCode = null;
            PurchaseVatRate = null;
            return;
        }

        PurchaseVatCode = code.Trim();
        // A non-empty code requires a rate. For example, ("  A ", 8m) stores "A" and 8, while
        // ("A", null) throws product_purchase_vat_invalid.
        PurchaseVatRate = rate is { } r ? Guard.NotNegative(r, nameof(PurchaseVatRate)) : throw new DomainException("product_purchase_vat_invalid");
    }

    /// <summary>Cena w walucie musi być dodatnia i mieć najwyżej dwa miejsca po przecinku.</summary>
    public void SetCurrencyPrices(IReadOnlyDictionary<string, decimal> prices)
    {
        // When nothing fails, the default pair's null Key means no error. A price of 0, -1 or
        // 12.345 is rejected with that currency key, while 12.30 passes.
        var bad = prices.FirstOrDefault(p => p.Value <= 0 || decimal.Round(p.Value, 2) != p.Value).Key;
        if (bad is not null) throw new DomainException("product_currency_price_invalid", bad);

        // Keys are sorted ordinally, so the same prices produce the same JSON whatever order they
        // were inserted in. An empty dictionary gives "{}".
        CurrencyPrices = JsonSerializer.Serialize(new SortedDictionary<string, decimal>(
            prices.ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal));
    }

    /// <summary>
    /// The JSON literal null deserializes to null and is turned into an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> ReadCurrencyPrices(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, decimal>>(json) ?? new();
}

internal static class CatalogCodes
{
    /// <summary>
    /// The codes are checked in the order GTU, CN, PKWiU, and the first failure throws with the raw
    /// input, using "" in place of null. The stored values are the outputs of the Try methods.
    /// </summary>
    public static (string Gtu, string Cn, string Pkwiu) Check(string? gtu, string? cn, string? pkwiu)
    {
        if (!ProductClassification.TryGtu(gtu, out var g)) throw new DomainException("product_gtu_invalid", gtu ?? "");
        if (!ProductClassification.TryCn(cn, out var c)) throw new DomainException("product_cn_invalid", cn ?? "");
        if (!ProductClassification.TryPkwiu(pkwiu, out var p)) throw new DomainException("product_pkwiu_invalid", pkwiu ?? "");
        return (g, c, p);
    }
}
