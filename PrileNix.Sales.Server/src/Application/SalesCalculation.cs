using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// The arithmetic around documents: the defaulted calculation settings and the line fold.
/// </summary>
public sealed class SalesCalculation(IPluginSettings settings)
{
    /// <summary>
    /// Each stored setting overrides its standard default independently; a missing or unrecognised
    /// value keeps the standard one. Receipt is never read from storage.
    /// </summary>
    public async Task<CalculationDefaults> DefaultsAsync(CancellationToken cancellationToken)
    {
        var stored = await settings.GetAsync("sales", cancellationToken);
        var standard = CalculationDefaults.Standard;
        return new CalculationDefaults(
            standard.Receipt,
            Parse(stored.Text("calculation.basis.invoice_no_tax_id"), standard.InvoiceWithoutTaxId),
            Parse(stored.Text("calculation.basis.invoice"), standard.Invoice),
            Parse(stored.Text("calculation.vat"), standard.Vat))
        {
            Discounts = Parse(stored.Text("calculation.discounts"), standard.Discounts),
        };
    }

    /// <summary>
    /// One order line in the document's own calculation basis. "ListPrice" may be absent, in which case the
    /// submitted price is the delivered price and no discount applies.
    /// </summary>
    public static DocumentLineInput LineInput(
        SalesOrderLineRequest line,
        string productName,
        string? customFields,
        PriceBasis basis,
        decimal headerDiscount,
        DiscountCombination combination)
    {
        // Without a declared list price, the submitted net price becomes the list price, converted
        // to gross when the basis is gross.
        var list = line.ListPrice ?? (basis == PriceBasis.Net ? line.NetPrice : DocumentCalculator.GrossOf(line.NetPrice, line.VatRate));
        var name = string.IsNullOrWhiteSpace(line.Name) ? productName : line.Name.Trim();
        // Without a declared list price there is no discount at all, including the header
        // discount. A line flagged NoHeaderDiscount combines only its own discount.
        var total = line.ListPrice is null
            ? 0m
            : DocumentCalculator.TotalDiscount(OwnDiscount(line), line.NoHeaderDiscount ? 0m : headerDiscount, combination);
        // The combined discount must lie between -1000 and 100 inclusive. The error carries the
        // line name so the caller can point at the line.
        if (total is < -1000m or > 100m)
        {
            throw new DomainException("sales_line_total_discount", name);
        }

        return new DocumentLineInput(line.ProductId, name, line.Quantity, list, line.VatRate, customFields, line.Description, total, line.VatCode)
        {
            PriceSourceKind = line.PriceSource,
            PriceSourceText = line.PriceSourceText,
        };
    }

    /// <summary>
    /// The list price of an order line: the declared one, or else the submitted price in the given basis.
    /// </summary>
    public static decimal ListOf(SalesOrderLineRequest line, PriceBasis basis) =>
        line.ListPrice ?? (basis == PriceBasis.Net ? line.NetPrice : DocumentCalculator.GrossOf(line.NetPrice, line.VatRate));

    /// <summary>A line's own discount: zero where no list price was declared, so it contributes nothing.</summary>
    public static decimal OwnDiscount(SalesOrderLineRequest line) =>
        line.ListPrice is not null ? line.DiscountPercent ?? 0 : 0;

    /// <summary>The calculation totals of computed lines under the chosen basis and rounding mode.</summary>
    public static DocumentCalculationResult Totals(IEnumerable<DocumentLineInput> lines, PriceBasis basis, VatCalculation vat) =>
        DocumentCalculator.Calculate(
            lines.Select(l => PricedLine.Of(l.ProductId, l.ProductName, l.Description, l.Quantity, l.ListPrice, l.DiscountPercent, l.VatRate, basis, l.VatCode).Calculation(basis)).ToList(),
            basis,
            vat);

    /// <summary>
    /// IsDefined is needed because TryParse also accepts numeric strings such as "42" that match no
    /// member; those fall back too.
    /// </summary>
    private static TEnum Parse<TEnum>(string value, TEnum fallback) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(value, out var parsed) && Enum.IsDefined(parsed) ? parsed : fallback;
}
