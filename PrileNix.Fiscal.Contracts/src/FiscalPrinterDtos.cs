/*
 * Defines records carrying fiscal printer data: a full printer for the management list, with extra
 * settings set through init, and lighter records listing a point of sale's printers.
 */
namespace PrileNix.Fiscal.Contracts;

/// <summary>
/// Drukarka fiskalna (lista zarządzania).
/// </summary>
public sealed record FiscalPrinterDto(
    Guid Id,
    string Code,
    string Name,
    string Driver,
    string Host,
    int Port,
    Guid PointOfSaleId,
    string PointOfSaleName,
    bool IsActive,
    bool RegisterCash,
    IReadOnlyDictionary<string, int> VatLetters)
{
    /// <summary>
    /// Init-only extras default to null or false, so a printer built with only the positional
    /// constructor has no unique number, no drawer and is not default.
    /// </summary>
    public string? UniqueNumber { get; init; }
    public bool HasDrawer { get; init; }
    public bool OpenDrawer { get; init; }
    public bool PrintReturns { get; init; }
    public bool IsDefault { get; init; }
    public bool PrintDiscounts { get; init; }
}

/// <summary>Drukarka dostępna dla punktu sprzedaży.</summary>
public sealed record FiscalPointPrinterDto(Guid Id, string Name, bool IsDefault);

/// <summary>Drukarki punktu sprzedaży.</summary>
public sealed record FiscalPointPrintersDto(
    IReadOnlyList<FiscalPointPrinterDto> Printers,
    bool ReceiptForConsumerInvoice);
