using PrileNix.Contracts.Dictionaries;

namespace PrileNix.Sales.Contracts;

public sealed record DocumentCurrencyDto(
    string Code,
    decimal Rate,
    DateOnly RateDate,
    string? RateTable,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal)
{
    /// <summary>
    /// The rate counts as entered by hand whenever no rate table is given.
    /// </summary>
    public bool RateManual => RateTable is null;
}

public sealed record LineCurrencyDto(
    decimal ListPrice,
    decimal NetPrice,
    decimal GrossPrice,
    decimal NetValue,
    decimal VatValue)
{
    /// <summary>
    /// Gross is derived from net plus VAT, so the two parts always add up to it.
    /// </summary>
    public decimal GrossValue => NetValue + VatValue;
}

/// Daňové datumy dokladu a kurzový den.
public static class SaleDates
{
    public const int MaxDaysAhead = 60;
    public const int MaxDaysBack = 366;

    /// Datum vzniku DPH: u ICP nejpozději 15. den měsíce následujícího po prodeji,
    /// dříve vystavený doklad datum posouvá na den vystavení; ostatní = den prodeje.
    public static DateOnly VatDay(DateOnly issued, DateOnly sold, bool intraCommunity)
    {
        if (!intraCommunity)
            return sold;
        // Deadline is the 15th of the month after the sale: a sale in March gives 15 April.
        var deadline = new DateOnly(sold.Year, sold.Month, 1).AddMonths(1).AddDays(14);
        // An invoice issued before the deadline moves the VAT day to the issue date. One issued on
        // or after it is capped at the deadline.
        return issued >= deadline ? deadline : issued;
    }

    /// Kurzový den: dřívější z data vystavení a data vzniku DPH.
    public static DateOnly RateDay(DateOnly issued, DateOnly vatDay) =>
        issued < vatDay ? issued : vatDay;
}

/// Přepočet mezi základní a cizí měnou: kurz udává cenu 1 jednotky cizí měny v základní měně.
public static class CurrencyCalculator
{
    /// Katalogová cena v měně dokladu: s vlastní cenou v cizí měně vrátí tu, jinak
    /// přepočte cenu v základní měně kurzem; bez kurzu vrátí cenu v základní měně.
    /// Podle základu vrací netto nebo brutto.
    public static decimal CatalogPrice(decimal netPrice, decimal vatRate, PriceBasis basis, decimal? rate,
        decimal? ownNetPrice)
    {
        // The line's own foreign price is used only when a rate is given.
        var effectiveNetPrice = rate is null ? netPrice : ownNetPrice ?? netPrice;
        var priceInBase = basis == PriceBasis.Net ? effectiveNetPrice : DocumentCalculator.GrossOf(effectiveNetPrice, vatRate);
        // An own foreign price is returned as is. Conversion happens only when there is a rate and
        // no own price.
        return rate is null || ownNetPrice is not null ? priceInBase : FromBase(priceInBase, rate.Value);
    }

    /// <summary>
    /// A zero or negative rate returns the price unconverted instead of dividing by it.
    /// </summary>
    public static decimal FromBase(decimal price, decimal rate) =>
        rate <= 0m ? price : DocumentCalculator.Round(price / rate);

    public static decimal ToBase(decimal amount, decimal rate) =>
        DocumentCalculator.Round(amount * rate);

    /// Přepočet pozic do základní měny: každou pozici přepočte zvlášť a zaokrouhlovací
    /// rozdíl oproti přepočtenému součtu skupiny přičte k pozici s největší absolutní
    /// hodnotou netto v dané skupině.
    public static IReadOnlyList<(decimal NetValue, decimal VatValue)> Lines(
        IReadOnlyList<(string VatCode, decimal VatRate, decimal NetValue, decimal VatValue)> lines, decimal rate)
    {
        var result = new (decimal, decimal)[lines.Count];
        // Lines are grouped by their normalised VAT code together with their VAT rate.
        foreach (var group in lines.Select((line, index) => (line, index)).GroupBy(x => (DictionaryRules.VatCodeOf(x.line.VatCode, x.line.VatRate), x.line.VatRate)))
        {
            var entries = group.ToList();
            foreach (var (line, index) in entries)
                result[index] = (ToBase(line.NetValue, rate), ToBase(line.VatValue, rate));

            // Ties in absolute net go to the earliest line, so the same input always adjusts the
            // same line.
            var largest = entries.OrderByDescending(m => Math.Abs(m.line.NetValue)).ThenBy(m => m.index).First().index;
            // Adds the converted group total minus the sum of the rounded lines. The group then
            // sums exactly to its converted total.
            result[largest] = (result[largest].Item1 + ToBase(entries.Sum(m => m.line.NetValue), rate) - entries.Sum(m => result[m.index].Item1),
                result[largest].Item2 + ToBase(entries.Sum(m => m.line.VatValue), rate) - entries.Sum(m => result[m.index].Item2));
        }
        return result;
    }
}
