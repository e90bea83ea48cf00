/*
 * Holds the portal's language and its CultureInfo. At start the choice is loaded from browser
 * local storage, and on change it is saved there. Both paths go through Apply, which maps the code
 * to a regional culture and makes it the current and default thread culture, and then set the
 * page's lang attribute through JS interop.
 */
using System.Globalization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Portal;

namespace PrileNix.Portal;

/// <summary>
/// The portal's language: kept in the browser's local storage, and the thread culture follows it
/// (the layout reloads the page after a change).
/// </summary>
public sealed class PortalCulture(IJSRuntime js) : IPortalCulture
{
    private const string StorageKey = "tfcPortal.language";

    /// <summary>
    /// Maps each code to a regional culture so that numbers and dates format by region. A code
    /// missing here is passed to CultureInfo unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> CultureNames = new()
    {
        ["pl"] = "pl-PL",
        ["en"] = "en-US",
        ["uk"] = "uk-UA",
        ["be"] = "be-BY",
    };

    public string Language { get; private set; } = SupportedCultures.Default;
    public CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;

    /// <summary>Applies the stored language, else the given default.</summary>
    public async Task InitializeAsync(string defaultLanguage)
    {
        string? stored = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        // A missing stored value, or one not in SupportedCultures.All, falls back to
        // defaultLanguage.
        Apply(SupportedCultures.All.Contains(stored ?? "") ? stored! : defaultLanguage);
        await js.InvokeVoidAsync("document.documentElement.setAttribute", "lang", Language);
    }

    /// <summary>Unsupported codes are ignored.</summary>
    public async Task SetAsync(string language)
    {
        if (!SupportedCultures.All.Contains(language))
            return;

        Apply(language);
        await js.InvokeVoidAsync("localStorage.setItem", StorageKey, language);
        await js.InvokeVoidAsync("document.documentElement.setAttribute", "lang", language);
    }

    private void Apply(string language)
    {
        // The second check means that an unsupported default still ends at
        // SupportedCultures.Default.
        Language = SupportedCultures.All.Contains(language) ? language : SupportedCultures.Default;
        Culture = new CultureInfo(CultureNames.GetValueOrDefault(Language, Language));
        // The default thread cultures are set along with the current ones, so threads started
        // later also take up the language.
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
    }
}
