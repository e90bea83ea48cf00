/*
 * Chooses, per document kind, whether prices are read as net or gross, and carries the VAT
 * calculation mode.
 */
namespace PrileNix.Sales.Contracts;

/// <summary>How document prices are read by default.</summary>
public sealed record CalculationDefaults(
    PriceBasis Receipt, PriceBasis InvoiceWithoutTaxId, PriceBasis Invoice, VatCalculation Vat)
{
    public DiscountCombination Discounts { get; init; }

    /// <summary>
    /// Any non-receipt type with a blank or whitespace tax id uses InvoiceWithoutTaxId.
    /// </summary>
    public PriceBasis For(SalesDocumentType type, string taxId) => type != SalesDocumentType.Receipt
        ? (string.IsNullOrWhiteSpace(taxId) ? InvoiceWithoutTaxId : Invoice)
        : Receipt;

    public static readonly CalculationDefaults Standard =
        new(PriceBasis.Gross, PriceBasis.Gross, PriceBasis.Net, VatCalculation.LineSum);
}
