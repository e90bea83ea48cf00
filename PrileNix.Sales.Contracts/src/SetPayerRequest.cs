namespace PrileNix.Sales.Contracts;

/// Wyznaczenie platnika odbiorcy; PayerId null = brak platnika (odbiorca
/// rozliczany sam za siebie — domyslny stan).
public sealed class SetPayerRequest
{
    /// <summary>
    /// An omitted value keeps the default null, which clears the payer.
    /// </summary>
    public Guid? PayerId { get; set; }
}
