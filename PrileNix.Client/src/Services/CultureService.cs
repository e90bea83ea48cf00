using System.Globalization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Services;

/// <summary>
/// The language the interface speaks. The choice lives in the browser's local storage,
/// and the culture used for formatting follows it.
/// </summary>
public sealed class CultureService(IJSRuntime js) : ICultureService
{
    private const string StorageKey = "prilenix.language";

    /// <summary>
    /// Maps two-letter codes to culture names. A supported code missing here is passed to
    /// CultureInfo as it stands.
    /// </summary>
    private static readonly Dictionary<string, string> CultureNames = new()
    {
        ["pl"] = "pl-PL",
        ["en"] = "en-US",
        ["uk"] = "uk-UA",
        ["be"] = "be-BY",
    };

    public CultureInfo Current { get; private set; } = ToCulture("pl");
    public IReadOnlyList<CultureInfo> Supported { get; } =
        [.. SupportedCultures.All.Select(ToCulture)];

    public event Action? Changed;

    /// <summary>
    /// Applies the language stored in the browser, else the given default.
    /// Formatting reads the thread's culture, so this sets it too.
    /// </summary>
    public async Task InitializeAsync(string defaultLanguage)
    {
        string? stored = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        // A missing or unsupported stored value falls back to defaultLanguage. Apply falls back to
        // "pl" if that is unsupported too.
        Apply(SupportedCultures.All.Contains(stored ?? "") ? stored! : defaultLanguage);
    }

    /// <summary>Saves the choice and tells whoever listens.</summary>
    public async Task SetAsync(string language)
    {
        // Unsupported codes and the language already in use are no-ops: nothing is stored and
        // Changed does not fire.
        if (!SupportedCultures.All.Contains(language) || Current.TwoLetterISOLanguageName == language)
        {
            return;
        }

        Apply(language);
        await js.InvokeVoidAsync("localStorage.setItem", StorageKey, language);
        await js.InvokeVoidAsync("document.documentElement.setAttribute", "lang", language);
        Changed?.Invoke();
    }

    private void Apply(string language)
    {
        Current = ToCulture(SupportedCultures.All.Contains(language) ? language : "pl");
        // The defaults cover threads that have not set their own culture. The Current pair below
        // switches the running one at once.
        CultureInfo.DefaultThreadCurrentCulture = Current;
        CultureInfo.DefaultThreadCurrentUICulture = Current;
        CultureInfo.CurrentCulture = Current;
        CultureInfo.CurrentUICulture = Current;
    }

    private static CultureInfo ToCulture(string language) =>
        new(CultureNames.GetValueOrDefault(language, language));
}
