using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Branding;

namespace PrileNix.Contracts.Localization;

/// <summary>
/// Merged string catalog across all modules. Later-registered providers override earlier ones, so the
/// application layer can replace a module string by registering its own provider. Missing keys fall back
/// to English, then to the key itself.
/// </summary>
public sealed class LocalizationCatalog
{
    private readonly ILocalizationResourceProvider[] _providers;
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _merged = new();
    private readonly BrandInfo _brand;

    public LocalizationCatalog(IEnumerable<ILocalizationResourceProvider> providers)
        : this(providers, BrandInfo.PrileNix)
    {
    }

    public LocalizationCatalog(IEnumerable<ILocalizationResourceProvider> providers, BrandInfo brand)
    {
        // Provider order is fixed here and decides overrides. Providers registered after
        // construction are never seen.
        _providers = providers.ToArray();
        _brand = brand;
    }

    public string? Find(string key, CultureInfo culture)
    {
        // Only the two-letter language is used, so "be-BY" and "be" read the same strings.
        var lang = culture.TwoLetterISOLanguageName;
        if (GetAll(lang).TryGetValue(key, out var value))
            return value;

        // English is only a fallback for other languages. Null tells the localizer to show the key
        // itself.
        return lang != SupportedCultures.Fallback && GetAll(SupportedCultures.Fallback).TryGetValue(key, out var fallback)
            ? fallback
            : null;
    }

    public IReadOnlyDictionary<string, string> GetAll(string language) => _merged.GetOrAdd(language, lang =>
    {
        // Keys are case-sensitive. A later provider overwrites an earlier value for the same key.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var provider in _providers)
            // Display text passes through the brand seam so modules stay whitelabel-agnostic.
            foreach (var (key, value) in provider.GetStrings(lang))
                merged[key] = _brand.Apply(value);
        return merged;
    });
}

/// <summary>`IStringLocalizer` over the merged build-time catalog.</summary>
public sealed class CatalogStringLocalizer(LocalizationCatalog catalog) : IStringLocalizer
{
    public LocalizedString this[string name]
    {
        get
        {
            var value = catalog.Find(name, CultureInfo.CurrentUICulture);
            return new LocalizedString(name, value ?? name, resourceNotFound: value is null);
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var value = catalog.Find(name, CultureInfo.CurrentUICulture);
            // Arguments are formatted with CurrentCulture, while the lookup uses CurrentUICulture.
            // A missing key is formatted itself, so braces in it are parsed as placeholders.
            return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, value ?? name, arguments), resourceNotFound: value is null);
        }
    }

    /// <summary>
    /// Lists only the current language's merged strings, with no English fallback entries.
    /// </summary>
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
        catalog.GetAll(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            .Select(p => new LocalizedString(p.Key, p.Value));
}
