/*
 * Mutable printer-settings request; unset strings are empty, Driver is posnet, Port 6666 and
 * IsActive true.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed class SaveFiscalPrinterRequest
{
    public Guid PointOfSaleId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Driver { get; set; } = "posnet";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 6666;
    public bool RegisterCash { get; set; }
    public bool HasDrawer { get; set; }
    public bool OpenDrawer { get; set; }
    public bool PrintReturns { get; set; }
    public bool PrintDiscounts { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can read or add entries without a null check.
    /// </summary>
    public Dictionary<string, int> VatLetters { get; set; } = new();
}
