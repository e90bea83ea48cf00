namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Powód niedoboru — słownik globalny w bazie; edycja i usuwanie
/// wyłącznie w panelu operatora. Paczkomat nie używa słownika —
/// dozwolony „Inny" to stała aplikacyjna (<see cref="Lib.ShortageReasons"/>).
/// </summary>
public sealed class ShortageReason
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Sort position within the dictionary.
    /// </summary>
    public int Order { get; set; }
    /// <summary>
    /// New reasons are active unless explicitly switched off.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
