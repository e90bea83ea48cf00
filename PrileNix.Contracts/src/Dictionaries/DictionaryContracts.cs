using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Obdobie členstva krajiny v EÚ. <see cref="To"/> = null znamená otvorené obdobie.
/// </summary>
public sealed record EuCountryDto(Guid Id, string Country, DateOnly From, DateOnly? To)
{
    /// <summary>
    /// Both bounds are inclusive, so the day equal to To still counts as membership; a null To
    /// leaves the period open with no end.
    /// </summary>
    public bool IsMemberOn(DateOnly day) =>
        From <= day && (To is null || day <= To.Value);
}

/// <summary>
/// Common fields of every lookup entry; each Save*Request below adds only its own fields.
/// </summary>
public abstract class SaveDictionaryEntryRequest
{
    public string Code { get; set; } = "";
    public Dictionary<string, string> Names { get; set; } = new();
    public int Order { get; set; }
    /// <summary>
    /// New entries are active unless the caller clears this flag.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public sealed class SaveUnitRequest : SaveDictionaryEntryRequest
{
    /// <summary>
    /// Maximálne prípustné desatinné miesta. Ak 0, množstvo musí byť celé číslo.
    /// </summary>
    public int Precision { get; set; }
}

public sealed class SaveVatRateRequest : SaveDictionaryEntryRequest
{
    public decimal Rate { get; set; }
    public VatRateKind Kind { get; set; }
    public string? ExemptionBasis { get; set; }
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
}

public sealed class SavePaymentMethodRequest : SaveDictionaryEntryRequest
{
    public PaymentKind Kind { get; set; }
}

public sealed class SaveCurrencyRequest : SaveDictionaryEntryRequest
{
    public string? Symbol { get; set; }
    /// <summary>
    /// Defaults to two decimal places when the caller leaves it unset.
    /// </summary>
    public int DecimalPlaces { get; set; } = 2;
    public bool IsBase { get; set; }
}

public sealed class SaveCountryRequest : SaveDictionaryEntryRequest
{
    public string? Alpha3 { get; set; }
}

/// <summary>
/// Obdobie členstva krajiny v EÚ. Jedna krajina môže mať viac období.
/// </summary>
public sealed class SaveEuCountryRequest
{
    public string Country { get; set; } = "";
    public DateOnly From { get; set; }
    public DateOnly? To { get; set; }
}

/// <summary>
/// Spoločné pravidlá pre číselníky.
/// </summary>
public static partial class DictionaryRules
{
    public const int MaxUnitPrecision = 4;
    public const int MaxNameLength = 100;
    public const int MaxExemptionBasisLength = 256;

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,16}$")]
    private static partial Regex CodePattern();

    public static string? ValidateCode(string? code)
    {
        // Accepts 1 to 16 ASCII letters, digits, underscores or hyphens; null and empty fail.
        // Returns an error key, or null when the code is valid.
        return code is null || !CodePattern().IsMatch(code)
            ? "dictionary_code_invalid"
            : null;
    }

    /// <summary>
    /// Či je množstvo v rámci maximálnej precíznosti (žiadne prebytočné desatinné
    /// miesta). <c>precision = 0</c> nepripúšťa žiadne desatinné miesta.
    /// </summary>
    public static bool FitsPrecision(decimal quantity, int precision)
    {
        // Precision is clamped to 0..MaxUnitPrecision. Decimal equality ignores trailing zeros, so
        // 1.50 fits precision 1 but 1.25 does not, because it rounds to 1.2.
        return decimal.Round(quantity, Math.Clamp(precision, 0, MaxUnitPrecision)) == quantity;
    }

    /// <summary>
    /// Kanonická reprezentácia sadzby nezávislá od lokálneho nastavenia (bodkový zápis).
    /// </summary>
    public static string RateValue(decimal rate) =>
        rate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Kód sadzby: orezaný Code, pri prázdnom Code hodnota sadzby (napr. pri sadzbe 20 je to "20").
    /// </summary>
    public static string VatCodeOf(string code, decimal rate) =>
        string.IsNullOrWhiteSpace(code) ? RateValue(rate) : code.Trim();

    /// <summary>
    /// Kód krajiny = ISO 3166 alpha-2 (dve veľké písmená ASCII), kód alpha-3 má tri
    /// veľké písmená ASCII.
    /// </summary>
    public static bool IsCountryCode(string? code) =>
        code is { Length: 2 } && code.All(char.IsAsciiLetterUpper);

    /// <summary>
    /// Same rule as IsCountryCode with three letters; lowercase is rejected.
    /// </summary>
    public static bool IsAlpha3(string? code) =>
        code is { Length: 3 } && code.All(char.IsAsciiLetterUpper);
}
