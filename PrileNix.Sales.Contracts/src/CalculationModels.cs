namespace PrileNix.Sales.Contracts
{
    /// <summary>
    /// Prosty kontrakt jednej pozycji dokumentu do kalkulacji
    /// </summary>
    public sealed record CalculationLine(decimal Quantity, decimal Price, decimal VatRate, string VatCode = null);

    /// <summary>
    /// Wynik obliczenia dla jednej pozycji
    /// </summary>
    public sealed record CalculatedLine(decimal NetValue, decimal VatValue, decimal GrossValue);

    /// <summary>
    /// Wynik obliczeń dla jednej grupy stawek VAT
    /// </summary>
    public sealed record CalculatedRate(decimal VatRate, decimal Net, decimal Vat, decimal Gross, string VatCode = "");
}
