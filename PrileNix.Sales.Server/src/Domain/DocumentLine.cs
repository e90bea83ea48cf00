namespace PrileNix.Sales.Server.Domain;

using PrileNix.Domain;
using PrileNix.Sales.Contracts;

/// <summary>Wiersz wejściowy dokumentu sprzedażowego.</summary>
/// <param name="ProductId">Produkt z katalogu.</param>
/// <param name="ProductName">Nazwa kopiowana z katalogu.</param>
/// <param name="Quantity">Ilość, dodatnia.</param>
/// <param name="ListPrice">Cena jednostkowa z cennika.</param>
/// <param name="VatRate">Stawka VAT.</param>
/// <param name="CustomFields">Wartości pól dodatkowych.</param>
/// <param name="Description">Dodatkowy opis jednego wiersza.</param>
/// <param name="DiscountPercent">Procent rabatu.</param>
/// <param name="VatCode">Kod VAT.</param>
public sealed record DocumentLineInput(Guid ProductId, string ProductName, decimal Quantity, decimal ListPrice,
    decimal VatRate, string? CustomFields = null, string? Description = null, decimal DiscountPercent = 0, string? VatCode = null)
{
    /// <summary>Rodzaj ceny z wyboru produktu.</summary>
    public string? PriceSourceKind { get; init; }

    /// <summary>Powód albo źródło ceny pokazany w dokumencie.</summary>
    public string? PriceSourceText { get; init; }
}

/// <summary>Pozycja obliczona przed zapisem albo przeliczenie wiersza.</summary>
/// <param name="ProductId">Produkt.</param>
/// <param name="Name">Nazwa.</param>
/// <param name="Description">Opis pozycji.</param>
/// <param name="Quantity">Ilość.</param>
/// <param name="ListPrice">Cena jednostkowa z cennika.</param>
/// <param name="DiscountPercent">Rabat procentowy.</param>
/// <param name="VatRate">Stawka VAT.</param>
/// <param name="NetPrice">Cena netto po rabacie.</param>
/// <param name="GrossPrice">Cena brutto po rabacie.</param>
public sealed record PricedLine(Guid ProductId, string Name, string? Description, decimal Quantity, decimal ListPrice,
    decimal DiscountPercent, decimal VatRate, decimal NetPrice, decimal GrossPrice)
{
    /// <summary>Rozmiar pola rodzaju źródła ceny.</summary>
    public const int MaxSourceKind = 32;

    /// <summary>Rozmiar krótkiego powodu wyboru ceny.</summary>
    public const int MaxSourceText = 200;

    /// <summary>Kod VAT pozycji.</summary>
    public string VatCode { get; init; } = "";

    /// <summary>Rodzaj źródła ceny.</summary>
    public string? PriceSourceKind { get; init; }

    /// <summary>Powód albo źródło ceny.</summary>
    public string? PriceSourceText { get; init; }

    /// <summary>Przycina tekst do rozmiaru pola; pusty tekst daje null.</summary>
    public static string? Clip(string? text, int length)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim()[..Math.Min(text.Trim().Length, length)];

    /// <summary>Cena zgodna z kalkulatorem dokumentu.</summary>
    public decimal Price(PriceBasis basis) => basis == PriceBasis.Net ? NetPrice : GrossPrice;

    /// <summary>Pozycja w formacie wspólnego kalkulatora.</summary>
    public CalculationLine Calculation(PriceBasis basis) => new(Quantity, Price(basis), VatRate, VatCode);

    /// <summary>Tworzy pozycję i wylicza ceny netto oraz brutto.</summary>
    public static PricedLine Of(Guid productId, string name, string? description, decimal quantity, decimal listPrice,
        decimal discountPercent, decimal vatRate, PriceBasis basis, string? vatCode = null)
    {
        // Quantity must be above zero. VAT must be within 0..100 inclusive. A negative discount
        // down to -1000 raises the price, and 100 brings it to zero. A blank name is rejected
        // here, so the trimming below always has text.
        if (quantity <= 0 || listPrice < 0 || vatRate is < 0 or > 100 || discountPercent is < -1000 or > 100
            || string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("document_invalid_line");
        }

        var net = DocumentCalculator.Discounted(listPrice, discountPercent);
        // Despite the local names, under the gross basis "net" holds the discounted list price,
        // which is gross, and "gross" holds its conversion.
        var gross = DocumentCalculator.Convert(net, vatRate, basis);
        // The name is clipped to MaxSourceText (200) and the description to 1000, after trimming;
        // a 250-character name keeps its first 200. A whitespace description becomes null. Under
        // PriceBasis.Gross the two derived values swap places, so NetPrice and GrossPrice always
        // match their names.
        return new(productId, name.Trim()[..Math.Min(name.Trim().Length, MaxSourceText)],
            string.IsNullOrWhiteSpace(description) ? null : description.Trim()[..Math.Min(description.Trim().Length, 1000)],
            quantity, listPrice, discountPercent, vatRate,
            basis == PriceBasis.Net ? net : gross, basis == PriceBasis.Net ? gross : net)
        {
            // VatCode always comes from DictionaryRules, from both the code and the rate, rather
            // than from vatCode alone.
            VatCode = PrileNix.Contracts.Dictionaries.DictionaryRules.VatCodeOf(vatCode, vatRate)
        };
    }
}
