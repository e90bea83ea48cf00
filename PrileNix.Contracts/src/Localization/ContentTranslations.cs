using System.Text.RegularExpressions;

namespace PrileNix.Contracts.Localization;

/// <summary>
/// Helpers for versioned content that carries a parallel <c>Translations</c> document keyed by language
/// (help articles, terminal labels, runtime form layouts). The asset itself always exists in the
/// default language, so — unlike UI strings — there's nothing to "miss": a translation present for a
/// culture wins, otherwise we serve the asset's own value.
/// </summary>
public static partial class ContentTranslations
{
    /// <summary>
    /// Same code as SupportedCultures.Default. An asset's own value is this language's text.
    /// </summary>
    public const string Default = "pl";

    /// <summary>Upper bound on translated languages per asset — keeps a corrupted payload or an abusive caller from fanning out unboundedly across stored revisions and the client.</summary>
    public const int MaxLanguages = 60;

    /// <summary>
    /// Null gives false rather than throwing. Accepts "pl", "uk-UA" and "be-BY", but rejects "PL"
    /// and "pl-by" because the region must start uppercase.
    /// </summary>
    public static bool IsLanguageCode(string code) => code is not null && LanguagePattern().IsMatch(code);

    public static string Pick(IReadOnlyDictionary<string, Dictionary<string, string>>? translations,
        string? language, string field, string fallback)
    {
        // The default language never consults translations, because the asset's own value already
        // is that text.
        if (translations is null || string.IsNullOrEmpty(language) || language == Default)
            return fallback;
        // Blank or whitespace-only values count as absent, so they fall through instead of
        // rendering empty.
        if (translations.TryGetValue(language, out var v) && v.TryGetValue(field, out var value)
            && !string.IsNullOrWhiteSpace(value))
            return value;

        // `be-BY` → `be`, then the default; a value withheld at some revision must not leak the
        // default language's wording when a sibling-region or base translation is still there.
        var dash = language.IndexOf('-');
        // A leading dash (index 0) goes straight to the fallback. A valid code holds one dash, so
        // this recurses once at most.
        return dash <= 0 ? fallback : Pick(translations, language[..dash], field, fallback);
    }

    // BCP 47 primary subtag, plus an optional ISO 3166-1 region (`be-BY`, `uk-UA`).
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Z][A-Za-z]{1,3})?$")]
    private static partial Regex LanguagePattern();
}
