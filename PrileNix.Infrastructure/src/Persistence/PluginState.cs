using PrileNix.Contracts.Dictionaries;

namespace PrileNix.Infrastructure.Persistence;

public sealed class PluginState
{
    /// <summary>
    /// One row per plugin id, holding whether the plugin is switched on and when that last changed.
    /// </summary>
    public required string PluginId { get; set; }
    public bool Enabled { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// The next number in an atomic sequence, e.g. numbering one document type or
/// series within a scope.
/// No text: the number is formatted on the way out, so the type can be renamed or
/// restyled without touching numbers already issued.
/// </summary>
public sealed class NumberSequenceEntry
{
    public required string Key { get; set; }
    /// <summary>The number to hand out next.</summary>
    public long Value { get; set; }
    /// <summary>
    /// How many numbers were ever handed out. Distinguishes "nothing issued yet"
    /// from a counter that merely starts higher, which cannot be told apart from
    /// <see cref="Value"/> alone.
    /// </summary>
    public long Issued { get; set; }
}

/// <summary>
/// A maintainer-managed dictionary entry, e.g. a unit, a VAT rate, a payment method,
/// a currency or a country. The names are stored as one
/// <c>{ "pl": "sztuka", "en": "piece" }</c> object keyed by language.
/// </summary>
public abstract class DictionaryEntry
{
    /// <summary>
    /// Code starts empty and must be set before the entry means anything.
    /// </summary>
    public string Code { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object, so a new entry still parses as names by language.
    /// </summary>
    public string Names { get; set; } = "{}";
    public int Order { get; set; }
    /// <summary>
    /// New entries start active; IsActive switches one off while the row stays.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public sealed class UnitEntry : DictionaryEntry
{
    public int Precision { get; set; }
}

public sealed class VatRateEntry : DictionaryEntry
{
    public decimal Rate { get; set; }
    public VatRateKind Kind { get; set; }
    public string? ExemptionBasis { get; set; }
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
}

public sealed class PaymentMethodEntry : DictionaryEntry
{
    public PaymentKind Kind { get; set; }
}

public sealed class CurrencyEntry : DictionaryEntry
{
    /// <summary>
    /// Two decimal places unless a currency sets otherwise.
    /// </summary>
    public int DecimalPlaces { get; set; } = 2;
    public string? Symbol { get; set; }
    public bool IsBase { get; set; }
}

public sealed class CountryEntry : DictionaryEntry
{
    public string? Alpha3 { get; set; }
}

public sealed class EuCountryEntry
{
    /// <summary>
    /// Version 7 Guid: time-ordered, and assigned on construction so the key exists before the row
    /// is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string Country { get; set; } = "";
    public DateOnly From { get; set; }
    public DateOnly? To { get; set; }
}

public sealed class ExchangeRateEntry
{
    public Guid Id { get; set; }
    public required string Currency { get; set; }
    public DateOnly Date { get; set; }
    public decimal Rate { get; set; }
    public string? TableNumber { get; set; }
    public ExchangeRateSource Source { get; set; }
    public string? Note { get; set; }
    public string? UserName { get; set; }
    public DateTimeOffset SavedAt { get; set; }
}

public sealed class DayOffEntry
{
    public DateOnly Date { get; set; }
    public required string Name { get; set; }
}

/// <summary>
/// A boolean behaviour a document type turns on or off. One row per (type, option).
/// </summary>
public sealed class DocumentTypeOptionEntry
{
    public required string TypeKey { get; set; }
    public required string OptionKey { get; set; }
    /// <summary>
    /// One value per type and option pair, so turning an option off is a stored false.
    /// </summary>
    public bool Value { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
