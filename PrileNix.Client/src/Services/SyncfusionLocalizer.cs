using System.Globalization;
using System.Resources;
using Syncfusion.Blazor;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Services;

/// <summary>
/// Syncfusion's own control strings — named filters, the calendar, page sizes — from the
/// same catalogue the rest of the application speaks. Keys are looked up under an "Sf." prefix
/// so they can never collide with the application's own; anything not translated falls back
/// to Syncfusion's built-in strings.
/// </summary>
public sealed class SyncfusionLocalizer(LocalizationCatalog catalog) : ISyncfusionStringLocalizer
{
    private readonly SyncfusionStringLocalizer _builtIn = new();

    public ResourceManager ResourceManager => _builtIn.ResourceManager;

    /// <summary>
    /// Reads the UI culture that CultureService sets. A null from the catalogue means untranslated,
    /// so the text falls through to Syncfusion's own.
    /// </summary>
    public string GetText(string key) =>
        catalog.Find("Sf." + key, CultureInfo.CurrentUICulture) ?? _builtIn.GetText(key);
}
