namespace PrileNix.Sales.Contracts;

/// <summary>
/// Mandatory split payment (MPP): an invoice to a VAT taxpayer whose gross amount exceeds
/// 15 000 PLN and that lists goods or services from annex 15 must be paid by split payment.
/// Amounts are in the base currency.
/// </summary>
public static class SplitPaymentRule
{
    public const decimal Threshold = 15000m;

    /// <summary>The rule (and the split-payment choice) concerns invoices and advance invoices only.</summary>
    public static bool Applies(SalesDocumentType type) =>
        type is SalesDocumentType.Invoice or SalesDocumentType.AdvanceInvoice;

    public static bool Required(SalesDocumentType type, string? buyerTaxId, decimal vat, decimal gross, bool annex15) =>
        Applies(type) && annex15 && !string.IsNullOrWhiteSpace(buyerTaxId) && vat > 0 && gross > Threshold;
}
