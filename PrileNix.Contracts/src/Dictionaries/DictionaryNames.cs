/*
 * Gives each lookup dictionary a fixed string key and builds its relative options URL.
 * ForCustomFields names the four keys accepted as select-field sources.
 */
namespace PrileNix.Contracts.Dictionaries;

public static class DictionaryNames
{
    public const string Units = "units";
    public const string VatRates = "vat-rates";
    public const string PaymentMethods = "payment-methods";
    public const string Currencies = "currencies";
    public const string Countries = "countries";
    public const string EuCountries = "eu-countries";

    /// <summary>
    /// The key is inserted as-is, so Units yields "api/dictionaries/units/options".
    /// </summary>
    public static string OptionsEndpoint(string dictionary) => $"api/dictionaries/{dictionary}/options";

    /// <summary>Dictionaries valid as a select-field source (see CustomFields).</summary>
    public static readonly IReadOnlyList<string> ForCustomFields =
    [
        Countries, Currencies, Units, PaymentMethods
    ];
}
