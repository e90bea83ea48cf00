using System;
using System.Collections.Generic;
using System.Linq;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

public static class LinePricing
{
    /// <summary>
    /// A line without a list price uses its stored net price, grossed up with its VAT rate in a
    /// gross-basis document.
    /// </summary>
    public static decimal List(SalesOrderLineRequest line, PriceBasis basis)
        => line.ListPrice ?? (basis == PriceBasis.Net
            ? line.NetPrice
            : DocumentCalculator.GrossOf(line.NetPrice, line.VatRate));

    /// <summary>Celková zľava riadka: zľava riadka skombinovaná so zľavou hlavičky, ak ju
    /// riadok nevylučuje; bez ceníkovej ceny je nulová.</summary>
    public static decimal Discount(SalesOrderLineRequest line, DocumentDiscount header)
        => !line.ListPrice.HasValue ? 0
            : DocumentCalculator.TotalDiscount(line.DiscountPercent ?? 0,
                line.NoHeaderDiscount ? 0 : header.Percent, header.Combination);

    /// <summary>Ručne zadaná cena: zdroj ceny je ručný, text zdroja, vylúčenie zľavy
    /// hlavičky a viazanie ceny sa rušia.</summary>
    public static void Typed(SalesOrderLineRequest line)
    {
        line.PriceSource = "manual";
        line.PriceSourceText = null;
        line.NoHeaderDiscount = false;
        line.PriceBinding = false;
    }

    public static bool PriceEditable(SalesOrderLineRequest line, bool overrideBinding)
        => overrideBinding || !line.PriceBinding;

    /// <summary>Riadok má cenu z iného zdroja než ručne zadanú alebo katalógovú.</summary>
    public static bool Sourced(SalesOrderLineRequest line)
        => !string.IsNullOrEmpty(line.PriceSource) && line.PriceSource != "manual" && line.PriceSource != "catalog";

    public static decimal Price(SalesOrderLineRequest line, PriceBasis basis, DocumentDiscount header)
        => DocumentCalculator.Discounted(List(line, basis), Discount(line, header));

    /// <summary>Cena položky po zľavách bez DPH podľa bázy doklada.</summary>
    public static decimal NetPrice(SalesOrderLineRequest line, PriceBasis basis, DocumentDiscount header)
        => basis == PriceBasis.Net ? Price(line, basis, header)
            : DocumentCalculator.NetOf(Price(line, basis, header), line.VatRate);

    /// <summary>Cena položky po zľavách s DPH podľa bázy doklada.</summary>
    public static decimal GrossPrice(SalesOrderLineRequest line, PriceBasis basis, DocumentDiscount header)
        => basis == PriceBasis.Gross ? Price(line, basis, header)
            : DocumentCalculator.GrossOf(Price(line, basis, header), line.VatRate);

    /// <summary>Výpočet položiek dokladu s cenami a zľavami v jeho báze.</summary>
    public static DocumentCalculationResult Calculate(
        System.Collections.Generic.IReadOnlyList<SalesOrderLineRequest> lines, PriceBasis basis, VatCalculation vat, DocumentDiscount header)
        => DocumentCalculator.Calculate(lines.Select(l => new CalculationLine(
                l.ProductId == Guid.Empty ? 0 : l.Quantity, Price(l, basis, header), l.VatRate, l.VatCode)).ToList(),
            basis, vat);

    /// <summary>Katalógová cena produktu v danej báze a mene doklada.</summary>
    public static decimal CatalogPrice(LineProduct product, PriceBasis basis, string? currency, decimal? rate)
        => CurrencyCalculator.CatalogPrice(product.NetPrice, product.VatRate, basis, rate,
            currency is not null && product.CurrencyPrices.TryGetValue(currency, out var price) ? (decimal?)price : null);

    /// <summary>Prepočíta ceny položiek s produktom z jednej meny do druhej: položky s katalógovou
    /// cenou starej meny dostanú katalógovú cenu novej, ostatné sa pri zmene meny prepočítajú
    /// cez základnú menu.</summary>
    public static void ChangeRate(IEnumerable<SalesOrderLineRequest> lines, IReadOnlyList<LineProduct> products,
        PriceBasis basis, (string? Currency, decimal? Rate) from, (string? Currency, decimal? Rate) to)
    {
        foreach (var line in lines.Where(l => l.ProductId != Guid.Empty))
        {
            var price = List(line, basis);
            var product = products.FirstOrDefault(p => p.Id == line.ProductId);
            // Exact equality with the old currency's catalog price marks the price as untouched,
            // so it gets the new catalog price rather than a conversion.
            if (product is not null && price == CatalogPrice(product, basis, from.Currency, from.Rate))
                line.ListPrice = CatalogPrice(product, basis, to.Currency, to.Rate);
            else if (from.Currency != to.Currency)
            {
                // A null rate leaves the amount unconverted on that side.
                var amount = from.Rate is decimal fromRate ? CurrencyCalculator.ToBase(price, fromRate) : price;
                line.ListPrice = to.Rate is decimal toRate ? CurrencyCalculator.FromBase(amount, toRate) : amount;
            }
        }
    }

    /// <summary>Položka dostane produkt, názov, sadzbu a kód DPH a katalógové ceny v báze
    /// a mene doklada; zľava sa ruší a zdroj ceny je katalóg.</summary>
    public static void SetProduct(SalesOrderLineRequest line, LineProduct product, PriceBasis basis,
        string? currency = null, decimal? rate = null)
    {
        line.ProductId = product.Id;
        line.Name = product.Name;
        line.VatRate = product.VatRate;
        line.VatCode = DictionaryRules.VatCodeOf(product.VatCode, product.VatRate);
        line.ListPrice = CatalogPrice(product, basis, currency, rate);
        // NetPrice stays net whatever the basis, because List derives the gross fallback from it.
        line.NetPrice = CatalogPrice(product, PriceBasis.Net, currency, rate);
        line.DiscountPercent = null;
        line.PriceSource = "catalog";
        line.PriceSourceText = null;
        line.NoHeaderDiscount = false;
        line.PriceBinding = false;
    }

    /// <summary>Zmena bázy cien dokladu: ceníkové ceny položiek sa prepočítajú do novej bázy.</summary>
    public static void ChangeBasis(IEnumerable<SalesOrderLineRequest> lines, PriceBasis from, PriceBasis to)
    {
        // Convert is told only the source basis, so returning early keeps prices unchanged when
        // the basis stays the same.
        if (from == to)
            return;
        // Lines without a list price fall back to their net price, so afterwards every line has a
        // ListPrice in the new basis.
        foreach (var line in lines)
            line.ListPrice = DocumentCalculator.Convert(List(line, from), line.VatRate, from);
    }

    /// <summary>Ručne zadaná konečná cena: prepočíta sa do bázy doklada a ceníková cena sa
    /// dopočíta tak, aby po zľave hlavičky vyšla zadaná cena.</summary>
    public static void SetFinalPrice(SalesOrderLineRequest line, decimal price, PriceBasis typed, PriceBasis basis, DocumentDiscount header)
    {
        var value = typed == basis ? price : DocumentCalculator.Convert(price, line.VatRate, typed);
        // Typed resets NoHeaderDiscount, so the header discount always applies to the list price
        // computed below.
        Typed(line);
        line.DiscountPercent = null;
        line.ListPrice = ListFor(value, DocumentCalculator.TotalDiscount(0, header.Percent, header.Combination));
    }

    /// <summary>Ceníková cena, z ktorej po danej zľave vyjde zadaná cena; presná sa hľadá
    /// do troch centov od zaokrúhleného prepočtu, inak platí prepočet.</summary>
    public static decimal ListFor(decimal price, decimal discount)
    {
        // A zero discount needs no back-calculation. At 100 or more the divisor 100 - discount
        // would be zero or negative, so the price itself is returned.
        if (discount == 0 || discount >= 100)
            return price;
        var list = DocumentCalculator.Round(price * 100 / (100 - discount));
        // Rounding can make the straight reversal miss, so candidates are tried outward from the
        // estimate, lower before higher, up to three hundredths away. The first whose discounted
        // value equals the price exactly wins. E.g. price 90 at discount 10 starts from 90 * 100 /
        // 90 = 100.
        for (var delta = 0; delta <= 3; delta++)
            foreach (var c in new[] { list - delta * 0.01m, list + delta * 0.01m })
                if (c >= 0 && DocumentCalculator.Discounted(c, discount) == price)
                    return c;
        return list;
    }
}
