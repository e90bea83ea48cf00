namespace PrileNix.Sales.Contracts;

/// <summary>
/// Pełna pozycja sprzedaży — wspólny zapis edycji i korekty.
/// </summary>
public sealed record CorrectionLineState(
    int LineNo,
    Guid ProductId,
    string Name,
    string? Description,
    decimal Quantity,
    decimal NetPrice,
    decimal GrossPrice,
    decimal VatRate,
    decimal NetValue,
    decimal VatValue,
    string VatCode = "")
{
    /// <summary>GrossValue = NetValue + VatValue.</summary>
    public decimal GrossValue => NetValue + VatValue;
    /// <summary>
    /// Unlike the positional values, these are set by object initializer; when unset they stay
    /// null, and Annex15 stays false.
    /// </summary>
    public string? Gtu { get; init; }
    public string? Cn { get; init; }
    public string? Pkwiu { get; init; }
    public bool Annex15 { get; init; }
}
