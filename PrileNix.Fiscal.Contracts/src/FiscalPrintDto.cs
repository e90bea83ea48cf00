namespace PrileNix.Fiscal.Contracts;

/// <summary>
/// Żądanie wydruku dokumentu na drukarce fiskalnej.
/// </summary>
public sealed class FiscalPrintDocumentRequest
{
    /// <summary>Wybrana drukarka (opcjonalnie).</summary>
    public Guid? PrinterId { get; set; }
}

/// <summary>Szuflada drukarki fiskalnej.</summary>
public sealed record FiscalDrawerDto(Guid PrinterId, string PrinterName, string PointOfSaleName);

/// <summary>Test połączenia – dane z formularza albo zapisana drukarka (Id).</summary>
public sealed class FiscalPrinterTestRequest
{
    /// <summary>
    /// The summary says a test uses either a saved printer by PrinterId or the form fields below.
    /// </summary>
    public Guid? PrinterId { get; set; }
    /// <summary>
    /// Defaults apply when a field is left out. Host defaults to empty, so an untouched request
    /// carries no address.
    /// </summary>
    public string Driver { get; set; } = "posnet";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 6666;
}

/// <summary>
/// Element informacji o drukarce fiskalnej.
/// LabelKey/ValueKey to klucze tłumaczeń, Value to tekst do wyświetlenia.
/// </summary>
public sealed record FiscalInfoItem(
    string Group,
    string LabelKey,
    string Value,
    string? ValueKey = null,
    bool Warning = false);
