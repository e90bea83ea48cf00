/*
 * Holds one line of an issued sales document and builds it in one of four ways: from a priced line
 * plus calculator values, from an imported line taken as it came, from a correction state with the
 * difference quantity and values, or from one VAT-rate part of an advance. Only the priced-line
 * constructor sets CustomFields and the price-source fields; the other constructors leave "{}" and
 * null. For a foreign-currency document ToBase runs after construction: it moves the currency
 * amounts into the Currency* properties and turns prices and values into PLN. StampCodes writes
 * catalogue codes afterwards, and No has an internal setter that nothing here assigns.
 */
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Pozycja dokumentu sprzedaży. Przy walucie obcej kwoty w walucie zostają w Currency*,
/// a ceny i wartości pozycji są w PLN.</summary>
public sealed class SalesDocumentLine : Entity, INumberedLine
{
    /// <summary>
    /// Stays "{}" in every constructor except the priced one, which matches the '{}'::jsonb default
    /// of the document_lines column.
    /// </summary>
    public string CustomFields { get; private set; } = "{}";
    public string ProductName { get; private set; } = "";
    public string VatCode { get; private set; } = "";

    /// <summary>
    /// Parameterless constructor used by EF Core when it materialises a row; the private setters
    /// are then filled from the columns.
    /// </summary>
    private SalesDocumentLine() { }

    /// <summary>Pozycja wyliczona: cena z <see cref="PricedLine"/>, wartości z kalkulatora dokumentu.</summary>
    internal SalesDocumentLine(PricedLine line, CalculatedLine values, string? customFields)
    {
        ProductId = line.ProductId;
        ProductName = line.Name;
        Description = line.Description;
        Quantity = line.Quantity;
        ListPrice = line.ListPrice;
        DiscountPercent = line.DiscountPercent;
        NetPrice = line.NetPrice;
        GrossPrice = line.GrossPrice;
        VatRate = line.VatRate;
        VatCode = line.VatCode;
        NetValue = values.NetValue;
        VatValue = values.VatValue;
        // Source kind and text are clipped to the PricedLine maxima before they are stored, so an
        // over-long label from pricing is shortened rather than rejected.
        PriceSourceKind = PricedLine.Clip(line.PriceSourceKind, PricedLine.MaxSourceKind);
        PriceSourceText = PricedLine.Clip(line.PriceSourceText, PricedLine.MaxSourceText);
        // A null, empty or whitespace-only value becomes "{}". Any other text is stored as given
        // and is not parsed here.
        CustomFields = string.IsNullOrWhiteSpace(customFields) ? "{}" : customFields;
    }

    /// <summary>Pozycja zaimportowana — wartości przyjęte tak, jak przyszły.</summary>
    internal SalesDocumentLine(ImportedDocumentLine line)
    {
        // An import without a product keeps Guid.Empty, because ProductId is not nullable.
        ProductId = line.ProductId ?? Guid.Empty;
        // A name that clips to null is stored as "?", because ProductName may not be null.
        ProductName = PricedLine.Clip(line.Name, PricedLine.MaxSourceText) ?? "?";
        Description = PricedLine.Clip(line.Description, 1000);
        Unit = PricedLine.Clip(line.Unit, 16);
        Quantity = line.Quantity;
        ListPrice = line.ListPrice;
        DiscountPercent = line.DiscountPercent;
        NetPrice = line.NetPrice;
        GrossPrice = line.GrossPrice;
        VatRate = line.VatRate;
        // A missing code is passed as "", and DictionaryRules.VatCodeOf resolves the stored code
        // from it together with the rate.
        VatCode = DictionaryRules.VatCodeOf(line.VatCode ?? "", line.VatRate);
        // Values are not recomputed: NetValue and VatValue come straight from the import, so they
        // need not equal Quantity × NetPrice.
        NetValue = line.NetValue;
        VatValue = line.VatValue;
        Gtu = line.Gtu;
        Cn = line.Cn;
        Pkwiu = line.Pkwiu;
    }

    /// <summary>Pozycja korekty: stan pozycji z jej cenami, z ilością i wartościami różnicy.</summary>
    internal SalesDocumentLine(CorrectionLineState state, decimal quantity, decimal netValue, decimal vatValue)
    {
        ProductId = state.ProductId;
        ProductName = state.Name;
        Description = state.Description;
        Quantity = quantity;
        // ListPrice takes the NetPrice and DiscountPercent stays at 0, so a correction line shows
        // no discount even when the original line had one.
        ListPrice = state.NetPrice;
        NetPrice = state.NetPrice;
        GrossPrice = state.GrossPrice;
        VatRate = state.VatRate;
        VatCode = DictionaryRules.VatCodeOf(state.VatCode, state.VatRate);
        NetValue = netValue;
        VatValue = vatValue;
        Gtu = state.Gtu;
        Cn = state.Cn;
        Pkwiu = state.Pkwiu;
        Annex15 = state.Annex15;
    }

    /// <summary>Pozycja zaliczki: jedna sztuka na stawkę VAT, cena brutto = kwota części.</summary>
    internal SalesDocumentLine(string name, AdvancePart part)
    {
        ProductName = name;
        // One unit per VAT-rate part. For a part with Net 100, Vat 23 and Gross 123 the line gets
        // ListPrice 123, NetPrice 100, GrossPrice 123, NetValue 100 and VatValue 23, while
        // ProductId stays Guid.Empty.
        Quantity = 1;
        ListPrice = part.Gross;
        NetPrice = part.Net;
        GrossPrice = part.Gross;
        VatRate = part.VatRate;
        VatCode = part.VatCode;
        NetValue = part.Net;
        VatValue = part.Vat;
    }

    public int No { get; internal set; }
    public Guid ProductId { get; private set; }
    public string? Description { get; private set; }
    public string? Unit { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal ListPrice { get; private set; }
    public decimal DiscountPercent { get; private set; }
    public decimal NetPrice { get; private set; }
    public decimal GrossPrice { get; private set; }
    public decimal VatRate { get; private set; }
    public decimal NetValue { get; private set; }
    public decimal VatValue { get; private set; }
    public string? PriceSourceKind { get; private set; }
    public string? PriceSourceText { get; private set; }
    public string? Gtu { get; private set; }
    public string? Cn { get; private set; }
    public string? Pkwiu { get; private set; }
    public bool Annex15 { get; private set; }

    /// <summary>
    /// Only ToBase fills these. The Currency view is null while CurrencyNetValue is null and
    /// substitutes 0 for any other amount that is missing.
    /// </summary>
    public decimal? CurrencyListPrice { get; private set; }
    public decimal? CurrencyNetPrice { get; private set; }
    public decimal? CurrencyGrossPrice { get; private set; }
    public decimal? CurrencyNetValue { get; private set; }
    public decimal? CurrencyVatValue { get; private set; }

    /// <summary>Kwoty w walucie dokumentu; null dla pozycji w PLN.</summary>
    public LineCurrencyDto? Currency => CurrencyNetValue is not { } net ? null
        : new LineCurrencyDto(CurrencyListPrice ?? 0m, CurrencyNetPrice ?? 0m, CurrencyGrossPrice ?? 0m,
            net, CurrencyVatValue ?? 0m);

    /// <summary>Przeniesienie kwot w walucie do Currency*; ceny przeliczone kursem, wartości z przeliczenia dokumentu.</summary>
    internal void ToBase(decimal rate, (decimal NetValue, decimal VatValue) pln)
    {
        // The copies must come before the conversions below; in the other order the Currency*
        // fields would receive PLN. A second call would also copy PLN amounts, so ToBase runs once
        // per line.
        CurrencyListPrice = ListPrice;
        CurrencyNetPrice = NetPrice;
        CurrencyGrossPrice = GrossPrice;
        CurrencyNetValue = NetValue;
        CurrencyVatValue = VatValue;
        // Each price is converted on its own with the rate. NetValue and VatValue instead take the
        // PLN pair passed in and are not derived from the converted prices.
        ListPrice = CurrencyCalculator.ToBase(ListPrice, rate);
        NetPrice = CurrencyCalculator.ToBase(NetPrice, rate);
        GrossPrice = CurrencyCalculator.ToBase(GrossPrice, rate);
        NetValue = pln.NetValue;
        VatValue = pln.VatValue;
    }

    /// <summary>Kody z katalogu (GTU, CN, PKWiU, załącznik 15) zapisane na pozycji.</summary>
    internal void StampCodes(string? gtu, string? cn, string? pkwiu, bool annex15)
    {
        // All four codes are overwritten, so a null argument clears a code already on the line.
        Gtu = gtu;
        Cn = cn;
        Pkwiu = pkwiu;
        Annex15 = annex15;
    }
}
