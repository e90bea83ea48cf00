/*
 * Declares the UI culture codes with their native display names, plus a provider that reads
 * per-language string tables from an assembly's embedded JSON resources. The provider caches each
 * language's table on first request; a language with no matching resource gets an empty table,
 * which is cached as well.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using PrileNix.Contracts.Branding;

namespace PrileNix.Contracts.Localization;

/// <summary>UI culture codes shared by the server request pipeline and the client locale switcher.</summary>
public static class SupportedCultures
{
    public const string Default = "pl";
    public const string Fallback = "en";
    /// <summary>
    /// Default comes first, then Fallback, then the remaining codes.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Default, Fallback, "uk", "be"];

    public static readonly IReadOnlyDictionary<string, string> NativeNames = new Dictionary<string, string>
    {
        [Default] = "Polski",
        [Fallback] = "English",
        ["uk"] = "Українська",
        ["be"] = "Беларуская"
    };
}

/// <summary>Strings loaded from an embedded `Localization/{lang}.json` resource.</summary>
public sealed class EmbeddedJsonLocalizationProvider(Assembly assembly) : ILocalizationResourceProvider
{
    /// <summary>
    /// Keyed by the language code exactly as callers pass it, with no normalization.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _cache = new();

    public IReadOnlyDictionary<string, string> GetStrings(string language) =>
        _cache.GetOrAdd(language, Load);

    private IReadOnlyDictionary<string, string> Load(string language)
    {
        // The match is a case-insensitive name suffix, and the first matching resource wins.
        var suffix = $".Localization.{language}.json";
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return new Dictionary<string, string>();

        using var stream = assembly.GetManifestResourceStream(name)!;
        // A JSON `null` document deserializes to null, so an empty table is returned instead.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
