using System.Text.Json;
using PrileNix.Domain;

namespace PrileNix.Fiscal.Server.Domain;

/// <summary>A fiscal printer — a POSNET device driven over TCP. Its driver settings
/// (VAT letters, all those device-specific knobs) travel as a JSON document, so a
/// second device type adds an adapter in code, never a column here.</summary>
public sealed class FiscalPrinter : AggregateRoot
{
    public const int MaxCode = 16, MaxName = 100, MaxHost = 255;

    /// <summary>Unique printer number under "drukarki fiskalne".</summary>
    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";

    /// <summary>The device driver — "posnet" for these devices.</summary>
    public string Driver { get; private set; } = "posnet";
    public string Host { get; private set; } = "";
    public int Port { get; private set; } = 6666;

    /// <summary>VAT letters as a JSON document: { "23": 0, "8": 1, "5": 2, "0": 3 }.
    /// Letter index: 0 = A, 1 = B, 2 = C, 3 = D, 4 = E, 5 = F, 6 = G.</summary>
    public string VatLetters { get; private set; } = "{}";

    private FiscalPrinter()
    {
    }

    /// <summary>
    /// A new printer starts inactive and not default, with no name or host, until Update fills them
    /// in.
    /// </summary>
    public FiscalPrinter(string code, Guid pointOfSaleId)
    {
        // The code is trimmed and upper-cased before the length check, so the limit applies to the
        // stored form: " pos1 " is stored as "POS1".
        Code = Guard.NotEmpty(code, nameof(Code)).Trim().ToUpperInvariant();
        if (Code.Length > MaxCode) throw new DomainException("fiscal_printer_code_invalid", MaxCode);
        PointOfSaleId = pointOfSaleId;
    }

    /// <summary>The cash register this printer belongs to.</summary>
    public Guid PointOfSaleId { get; private set; }

    /// <summary>The printer fiscalises; a disabled one keeps its configuration.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Whether advance payments and refunds go to this device too
    /// ("kasa rejestruje wpłaty i wypłaty").</summary>
    public bool RegisterCash { get; private set; }

    /// <summary>Whether this device moves the cash drawer ("ma szufladę").</summary>
    public bool HasDrawer { get; private set; }

    /// <summary>Whether its drawer opens with cash and refund operations ("szuflada — otwieranie").</summary>
    public bool OpenDrawer { get; private set; }

    /// <summary>Whether a refund's receipts print a fiscal return document.</summary>
    public bool PrintReturns { get; private set; }

    public void SetExtras(bool hasDrawer, bool openDrawer, bool printReturns)
    {
        HasDrawer = hasDrawer;
        // The drawer can only be set to open when the device has one, so openDrawer true with
        // hasDrawer false stores false.
        OpenDrawer = hasDrawer && openDrawer;
        PrintReturns = printReturns;
    }

    /// <summary>The default printer for its kind.</summary>
    public bool IsDefault { get; private set; }

    /// <summary>Whether sale receipts show the value of discounts granted on them.</summary>
    public bool PrintDiscounts { get; private set; }

    public void SetDefault(bool isDefault) => IsDefault = isDefault;

    public void SetPrintDiscounts(bool printDiscounts) => PrintDiscounts = printDiscounts;

    /// <summary>The VAT letters, parsed out of the document.</summary>
    public IReadOnlyDictionary<string, int> Letters() =>
        JsonSerializer.Deserialize<Dictionary<string, int>>(VatLetters) ?? [];

    /// <summary>The printer's unique number, read off a fiscal receipt.</summary>
    public string? UniqueNumber { get; private set; }

    /// <summary>Notes the printer's unique number; returns the previous one when the
    /// device was swapped (null when unchanged or first noted).</summary>
    public string? NoteUniqueNumber(string? uniqueNumber)
    {
        // A blank or null number leaves the stored one untouched and reports no swap.
        if (string.IsNullOrWhiteSpace(uniqueNumber)) return null;
        var previous = UniqueNumber;
        UniqueNumber = uniqueNumber.Trim();
        // The first number noted returns null, and so does the same number again. A different one
        // returns the old value: stored "X1", new "X2" returns "X1".
        return previous is not null && previous != UniqueNumber ? previous : null;
    }

    public void Update(string name, string driver, string host, int port, Guid pointOfSaleId,
        bool isActive, bool registerCash, IReadOnlyDictionary<string, int> letters)
    {
        Name = Guard.NotEmpty(name, nameof(Name)).Trim();
        Host = Guard.NotEmpty(host, nameof(Host)).Trim();
        // Both lengths are checked after trimming, so surrounding spaces don't count towards
        // MaxName or MaxHost.
        if (Name.Length > MaxName || Host.Length > MaxHost)
            throw new DomainException("fiscal_printer_invalid");
        if (port is <= 0 or > 65535) throw new DomainException("fiscal_printer_port_invalid");
        // Letter indexes must stay within 0..6, the A..G range described on VatLetters.
        if (letters.Values.Any(l => l is < 0 or > 6)) throw new DomainException("fiscal_vat_letter_invalid");

        // A blank driver falls back to "posnet".
        Driver = string.IsNullOrWhiteSpace(driver) ? "posnet" : driver.Trim();
        Port = port;
        PointOfSaleId = pointOfSaleId;
        IsActive = isActive;
        RegisterCash = registerCash;
        // Blank keys are dropped and the rest are trimmed. Two keys that trim to the same text,
        // such as "23" and " 23", make ToDictionary throw ArgumentException.
        VatLetters = JsonSerializer.Serialize(letters
            .Where(l => !string.IsNullOrWhiteSpace(l.Key))
            .ToDictionary(l => l.Key.Trim(), l => l.Value));
    }
}
