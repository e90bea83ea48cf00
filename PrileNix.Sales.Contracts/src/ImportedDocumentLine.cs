namespace PrileNix.Sales.Contracts;

/// <summary>
/// Pozycja dokumentu sprzedaży zaimportowana z KSeF.
/// </summary>
public sealed record ImportedDocumentLine(
    string? Name,
    string? Description,
    string? Unit,
    decimal Quantity,
    decimal ListPrice,
    decimal DiscountPercent,
    decimal NetPrice,
    decimal GrossPrice,
    decimal VatRate,
    string? VatCode,
    decimal NetValue,
    decimal VatValue)
{
    /// <summary>Dopasowane ID indeksu (opcjonalne).</summary>
    public Guid? ProductId { get; init; }

    /// <summary>GTU — kod towaru/usługi (np. GTU_01).</summary>
    public string? Gtu { get; init; }

    /// <summary>CN — kod CN towaru.</summary>
    public string? Cn { get; init; }

    /// <summary>PKWiU — klasyfikacja usług.</summary>
    public string? Pkwiu { get; init; }
}
