/*
 * Computes document totals from priced lines by grouping them on VAT rate and code, returning net,
 * VAT and gross amounts per line and per rate. Calculate rounds each line value to cents and
 * derives group VAT backwards from gross or forwards from net. Spread then moves any rounding
 * difference onto one line so that line VAT adds up to the group VAT. Document totals are sums of
 * the rate rows.
 */
using PrileNix.Contracts.Dictionaries;

namespace PrileNix.Sales.Contracts;

public sealed record DocumentCalculationResult(
    IReadOnlyList<CalculatedLine> Lines,
    IReadOnlyList<CalculatedRate> Rates,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal);

public static class DocumentCalculator
{
    /// <summary>
    /// Rounds to cents with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal Discounted(decimal listPrice, decimal discountPercent)
        => Round(listPrice * (100m - discountPercent) / 100m);

    /// <summary>
    /// Sum adds the percentages, so 10 and 5 give 15; the other mode compounds them, so 100 -
    /// 90*95/100 gives 14.5.
    /// </summary>
    public static decimal TotalDiscount(
        decimal lineDiscount, decimal headerDiscount, DiscountCombination combination)
        => combination == DiscountCombination.Sum
            ? lineDiscount + headerDiscount
            : 100m - (100m - lineDiscount) * (100m - headerDiscount) / 100m;

    public static decimal GrossOf(decimal net, decimal vatRate) => Round(net * (100m + vatRate) / 100m);

    public static decimal NetOf(decimal gross, decimal vatRate) => Round(gross * 100m / (100m + vatRate));

    /// <summary>
    /// A Net price is converted to gross; any other basis is treated as gross and converted to net.
    /// </summary>
    public static decimal Convert(decimal price, decimal vatRate, PriceBasis from)
        => from == PriceBasis.Net ? GrossOf(price, vatRate) : NetOf(price, vatRate);

    public static DocumentCalculationResult Calculate(
        IReadOnlyList<CalculationLine> lines,
        PriceBasis basis,
        VatCalculation vat)
    {
        var result = new CalculatedLine[lines.Count];
        var rates = new List<CalculatedRate>();
        // Each line keeps its input index so results land in input order; groups run from the
        // highest rate down, with ties ordered by code.
        foreach (var group in lines
            .Select((line, index) => (line, index))
            .GroupBy(x => (x.line.VatRate, code: DictionaryRules.VatCodeOf(x.line.VatCode, x.line.VatRate)))
            .OrderByDescending(g => g.Key.VatRate)
            .ThenBy(g => g.Key.code, StringComparer.Ordinal))
        {
            var (rate, label) = group.Key;
            var members = group.ToList();
            if (basis == PriceBasis.Gross)
            {
                var gross = members.ToDictionary(m => m.index, m => Round(m.line.Quantity * m.line.Price));
                var groupGross = gross.Values.Sum();
                // VAT is taken out of the group gross, so 123.00 at 23% gives 23.00.
                var groupVat = Round(groupGross * rate / (100m + rate));
                var spread = Spread(gross.ToDictionary(
                    g => g.Key, g => Round(g.Value * rate / (100m + rate))), groupVat, gross);
                foreach (var (index, value) in gross)
                    result[index] = new CalculatedLine(value - spread[index], spread[index], value);
                rates.Add(new CalculatedRate(rate, groupGross - groupVat, groupVat, groupGross, label));
            }
            else
            {
                var net = members.ToDictionary(m => m.index, m => Round(m.line.Quantity * m.line.Price));
                var add = net.ToDictionary(n => n.Key, n => Round(n.Value * rate / 100m));
                var sum = net.Values.Sum();
                // RateTotals computes VAT once on the group net sum; otherwise the group VAT is
                // the sum of the rounded line VAT, which leaves Spread nothing to adjust.
                var vatTotal = vat == VatCalculation.RateTotals
                    ? Round(sum * rate / 100m)
                    : add.Values.Sum();
                var spread = Spread(add, vatTotal, net);
                foreach (var (index, value) in net)
                    result[index] = new CalculatedLine(value, spread[index], value + spread[index]);
                rates.Add(new CalculatedRate(rate, sum, vatTotal, sum + vatTotal, label));
            }
        }

        return new DocumentCalculationResult(result, rates,
            rates.Sum(r => r.Net), rates.Sum(r => r.Vat), rates.Sum(r => r.Gross));
    }

    /// <summary>
    /// Adds total minus the summed line VAT to the line with the largest absolute weight (the
    /// lowest index on ties), and returns the same lineVat dictionary after changing it.
    /// </summary>
    private static Dictionary<int, decimal> Spread(
        Dictionary<int, decimal> lineVat, decimal total, Dictionary<int, decimal> weights)
    {
        var diff = total - lineVat.Values.Sum();
        if (diff != 0 && weights.Count > 0)
        {
            var key = weights.OrderByDescending(w => Math.Abs(w.Value)).ThenBy(w => w.Key).First().Key;
            lineVat[key] += diff;
        }

        return lineVat;
    }
}
