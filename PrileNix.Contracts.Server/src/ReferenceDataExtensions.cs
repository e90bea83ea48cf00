using System.Globalization;
using PrileNix.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;

namespace PrileNix.Contracts.Server;

/// <summary>Name resolution and referential checks for code dictionaries. A missing translation falls back to English,
/// then to the code.</summary>
public static class ReferenceDataExtensions
{
    /// <summary>
    /// Lookup order is the current UI language, then "en", then the code itself; a blank
    /// translation counts as missing. Under de-AT the key is "de", and with only {"en":"Kilogram"}
    /// the result is "Kilogram". The invariant culture's two-letter name is "iv", so it normally
    /// falls through to English.
    /// </summary>
    public static string Name(IReadOnlyDictionary<string, string> names, string code) =>
        names.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out var value)
            && !string.IsNullOrWhiteSpace(value)
            ? value
            : names.TryGetValue("en", out value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : code;

    /// <summary>Refuses a VAT rate value that no rate valid on the day carries.</summary>
    public static async Task EnsureVatRateAsync(this IReferenceData data, decimal rate, DateOnly day, CancellationToken cancellationToken) =>
        await data.ResolveVatRateAsync(null, rate, day, cancellationToken);

    /// <summary>Resolves a VAT rate against the catalogue's rates; see <see cref="ResolveVatRate"/>.</summary>
    public static async Task<VatRateDto> ResolveVatRateAsync(this IReferenceData data, string? code, decimal rate, DateOnly day, CancellationToken cancellationToken) =>
        ResolveVatRate(await data.GetVatRatesAsync(cancellationToken), code, rate, day);

    /// <summary>Among the rates valid on the day: by code when one is given, otherwise the first standard or reduced rate
    /// carrying the value, ordered by kind and order. What is not found is refused, naming the code or the value as a percentage.</summary>
    public static VatRateDto ResolveVatRate(IReadOnlyList<VatRateDto> rates, string? code, decimal rate, DateOnly day) =>
        (string.IsNullOrWhiteSpace(code)
            ? rates.Where(r => r.IsValidOn(day)).Where(r => r.Rate == rate && r.Kind == VatRateKind.Standard /* percentage rates, reduced ones included */).OrderBy(r => r.Kind).ThenBy(r => r.Order).FirstOrDefault()
            : rates.Where(r => r.IsValidOn(day)).FirstOrDefault(r => r.Code == code.Trim()))
        ?? throw new DomainException("vat_rate_not_valid", string.IsNullOrWhiteSpace(code) ? DictionaryRules.RateValue(rate) + "%" : code.Trim(), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>The catalogue's VAT rates keyed by their code.</summary>
    public static async Task<IReadOnlyDictionary<string, VatRateDto>> VatRatesByCodeAsync(this IReferenceData data, CancellationToken cancellationToken) =>
        (await data.GetVatRatesAsync(cancellationToken)).ToDictionary(r => r.Code);

    /// <summary>The VAT code a bare rate value maps to.</summary>
    public static string LegacyVatCode(decimal rate) =>
        DictionaryRules.VatCodeOf(null, rate);

    /// <summary>A unit referred is one that exists and is active.</summary>
    public static async Task<UnitDto> EnsureUnitAsync(this IReferenceData data, string code, CancellationToken cancellationToken) =>
        (await data.GetUnitsAsync(cancellationToken)).FirstOrDefault(u => u.Code == code && u.IsActive)
            ?? throw new DomainException("unit_unknown", code ?? "");

    /// <summary>Each quantity must fit the precision of its unit; a unit the catalogue does not carry is not checked.</summary>
    public static async Task EnsurePrecisionAsync(this IReferenceData data, IEnumerable<(string Unit, decimal Quantity, string Path)> quantities, CancellationToken cancellationToken)
    {
        // ToDictionary throws on a duplicate code, so unit codes in the catalogue must be unique.
        // Matching is ordinal and case-sensitive. Inactive units are still checked here, unlike in
        // EnsureUnitAsync.
        var units = (await data.GetUnitsAsync(cancellationToken)).ToDictionary(u => u.Code, StringComparer.Ordinal);

        // The first quantity that does not fit throws, naming its path and the unit's precision;
        // an empty sequence checks nothing. A null unit code throws from TryGetValue rather than
        // being skipped.
        foreach (var (code, quantity, path) in quantities)
            if (units.TryGetValue(code, out var unit) && !DictionaryRules.FitsPrecision(quantity, unit.Precision))
                throw new DomainException("quantity_precision", path, unit.Precision);
    }

    /// <summary>Whether the country belongs to the European Union on that date.</summary>
    public static async Task<bool> IsEuCountryAsync(this IReferenceData data, string? country, DateOnly day, CancellationToken cancellationToken = default) =>
        !string.IsNullOrWhiteSpace(country) && (await data.GetEuCountriesAsync(cancellationToken))
            .Any(c => c.Country == country.Trim().ToUpperInvariant() && c.IsMemberOn(day));

    /// <summary>The code of the country a three-letter code names — null for an empty code or one the directory does not carry.</summary>
    public static async Task<string?> CountryOfAlpha3Async(this IReferenceData data, string? alpha3, CancellationToken cancellationToken = default) =>
        string.IsNullOrWhiteSpace(alpha3)
            ? null
            : (await data.GetCountriesAsync(cancellationToken))
                .FirstOrDefault(c => c.Alpha3 == alpha3.Trim().ToUpperInvariant())?.Code;

    /// <summary>A payment method referred is one that exists and is active.</summary>
    public static async Task<PaymentMethodDto> EnsurePaymentMethodAsync(this IReferenceData data, string code, CancellationToken cancellationToken) =>
        (await data.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == code && m.IsActive)
            ?? throw new DomainException("payment_method_unknown", code ?? "");
}
