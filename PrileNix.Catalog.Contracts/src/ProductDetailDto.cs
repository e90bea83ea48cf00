namespace PrileNix.Catalog.Contracts;

/// <summary>Obraz produktu, zwracany przez Catalog.Api i osadzany w zamrażanym <c>ProductSnapshot</c>.</summary>
public sealed record ProductImageDto(
    Guid Id,
    string Large,
    string Medium,
    string? Small,
    int Width,
    int Height,
    string? AltText);

/// <summary>Zmiana tekstu alternatywnego obrazu (rodział 15.8.1).</summary>
public sealed record ProductImageAltRequest(string? AltText);

/// <summary>Zmiana kolejności galerii obrazów produktu (rodział 15.8.1).</summary>
public sealed record ReorderImagesRequest(IReadOnlyList<Guid> Ids);

public sealed record ProductDetailDto(
    ProductDto Product,
    string? ShortDescription,
    string? Description,
    bool External,
    bool Visible,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<string> CategoryNames,
    IReadOnlyList<BarcodeDto> Barcodes,
    IReadOnlyList<ProductImageDto> Images,
    Dictionary<string, Dictionary<string, string>> Translations);

/// <summary>
/// Dopasowanie barkodu sprzedaży do produktu — wynik zapytania
/// wyszukiwawczego: dopasowany produkt i sztukowość.
/// </summary>
public sealed record BarcodeMatch(ProductSnapshot Product, decimal Quantity);

/// <summary>
/// Klasyfikacja produktu (rozdział 15.1.2, tabela 15.2) — wspólny walidator
/// kodów klasyfikacji; GTU przyjmuje samą cyfrę lub postać z prefiksem
/// i normalizuje do kanonicznej postaci <c>GTU_01</c>–<c>GTU_13</c>,
/// CN -> same cyfry, PKWiU -> forma <c>dd.d[d][.d[d][.d]]</c> bez spacji.
/// </summary>
public static partial class ProductClassification
{
    /// <summary>
    /// Uses the same "GTU_00" format TryGtu produces, so its results match entries here.
    /// </summary>
    public static readonly IReadOnlyList<string> GtuCodes =
        [.. Enumerable.Range(1, 13).Select(i => $"GTU_{i:00}")];

    public const int MaxCnLength = 10;
    public const int MaxPkwiuLength = 16;

    public static bool TryGtu(string? value, out string? gtu)
    {
        gtu = null;
        // Blank input is valid and yields null, meaning no code is set. Callers tell this apart
        // from a rejection by the return value.
        if (string.IsNullOrWhiteSpace(value))
            return true;
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        var normalized = value.Trim().ToUpperInvariant().Replace(" ", "").Replace("_", "");
        // The length check runs before int.Parse, so an empty or long digit run never reaches the
        // parse. Any character other than the digits and an optional "GTU" prefix fails the
        // comparison. Example: " gtu_7 " gives digits "7" and normalized "GTU7", so the result is
        // "GTU_07".
        if (digits.Length is > 2 or 0
            || normalized != digits && normalized != "GTU" + digits)
            return false;
        var number = int.Parse(digits);
        if (number is < 1 or > 13)
            return false;
        gtu = $"GTU_{number:00}";
        return true;
    }

    public static bool TryCn(string? value, out string? cn)
    {
        cn = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        var normalized = value.Replace(" ", "").Replace(".", "");
        // Only lengths 4, 6, 8 or 10 pass, so "8471 30 00" becomes "84713000".
        if (!normalized.All(char.IsAsciiDigit) || normalized.Length is not (4 or 6 or 8 or 10))
            return false;
        cn = normalized;
        return true;
    }

    public static bool TryPkwiu(string? value, out string? pkwiu)
    {
        pkwiu = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        // Unlike CN, dots stay and only spaces are removed before the pattern check.
        var normalized = value.Replace(" ", "");
        if (!PkwiuPattern().IsMatch(normalized))
            return false;
        pkwiu = normalized;
        return true;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{2}\.\d{1,2}(\.\d{1,2}(\.\d)?)?$")]
    private static partial System.Text.RegularExpressions.Regex PkwiuPattern();
}
