namespace PrileNix.Finance.Contracts;

/// <summary>VAT summary line of a cost document.</summary>
public sealed record CostVatLine(string VatCode, decimal Net, decimal Vat, VatDeduction Deduction, decimal DeductibleVat);
