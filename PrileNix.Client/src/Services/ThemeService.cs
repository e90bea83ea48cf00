using Microsoft.JSInterop;
using Syncfusion.Blazor;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Schaltet die Oberflächenfarben um, indem das Attribut data-theme am html-Element gesetzt wird
/// (wwwroot/js/theme.js). Gewählt wird nach Benutzer: der Wunsch liegt beim Server und folgt dem
/// angemeldeten Konto — vor der Anmeldung gilt die im Browser gemerkte Wahl.
///
/// Unabhängig von der Sprache (21.15).
/// </summary>
public sealed class ThemeService : IThemeService, IDisposable
{
    /// <summary>
    /// Subscribes to sign-in changes so the account's theme follows the user. Dispose removes the
    /// handler.
    /// </summary>
    public ThemeService(IJSRuntime js, AuthService auth, IApiClient api)
    {
        _js = js;
        _auth = auth;
        _api = api;
        _auth.Changed += OnUserChanged;
    }

    /// <summary>
    /// The chosen theme. It stays "system" until the page script reports a stored choice.
    /// </summary>
    public string Current { get; private set; } = "system";

    /// <summary>
    /// The theme actually shown. For "system" the script resolves it to the operating system's
    /// light or dark.
    /// </summary>
    public string Effective { get; private set; } = "light";

    /// <summary>Ob die Tafeln auf dunklem Grund gesetzt werden — auch für Winter und Weihnachten.</summary>
    public bool IsDark => Effective is "dark" or "winter" or "christmas";

    /// <summary>Das Diagrammdesign passend zur geltenden Oberfläche.</summary>
    public Theme ChartTheme => Effective switch
    {
        "dark" or "winter" or "christmas" => Theme.Fluent2Dark,
        "contrast" => Theme.Fluent2HighContrast,
        _ => Theme.Fluent2
    };

    /// <summary>Die saisonale Farbfolge — leer heißt: die Palette des Diagrammdesigns.</summary>
    public string[] ChartPalette => Effective switch
    {
        "christmas" => ChristmasPalette,
        "spring" => SpringPalette,
        "autumn" => AutumnPalette,
        "winter" => WinterPalette,
        _ => []
    };

    public event Action? Changed;

    /// <summary>
    /// Einmalig beim Start: übernimmt die gemerkte Wahl und folgt danach dem Konto.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Created before init because the script keeps this reference to call OnSystemChanged
        // later. It is released in Dispose.
        _self = DotNetObjectReference.Create(this);

        try
        {
            var state = await _js.InvokeAsync<State>("prilenix.theme.init", _self);
            // A stored value outside UiThemes.All becomes "system".
            Current = Known(state.Theme);
            Effective = state.Effective;
        }
        catch (JSException)
        {
            // Ohne die Vorlagenseite gibt es keine Farben zum Umschalten (Grundversion, Komponententest);
            // die Oberfläche bleibt hell.
            return;
        }

        // Die Wahl am Konto geht der im Browser gemerkten vor.
        var wish = _auth.User?.Theme;
        // Applies only when the account's choice differs, which avoids an extra script call and
        // Changed event.
        if (wish is not null && Known(wish) != Current)
            await ApplyAsync(Known(wish));
    }

    /// <summary>Die Wahl des Benutzers: Design und Farben wechseln sofort und werden gemerkt.</summary>
    public async Task SetAsync(string theme)
    {
        theme = Known(theme);
        // Compared after normalising. An unknown value that maps to the current theme changes
        // nothing and is not saved.
        if (theme == Current)
            return;

        // Applied locally before the server save. If the PUT throws, the new theme stays on screen
        // and the exception reaches the caller.
        await ApplyAsync(theme);

        // Angemeldet wird die Wahl zusätzlich am Konto gespeichert.
        if (_auth.User is not null)
            await _api.PutAsync("api/auth/me/theme", new SaveThemeRequest(theme));
    }

    /// <summary>Rückruf der Vorlagenseite: das Betriebssystem hat das dunkle/helle Design gewechselt.</summary>
    [JSInvokable]
    public void OnSystemChanged(string effective)
    {
        // Operating-system changes matter only while following "system". A fixed choice ignores
        // them, and an unchanged value raises no Changed.
        if (Current != "system" || effective == Effective)
            return;

        Effective = effective;
        Changed?.Invoke();
    }

    private async Task ApplyAsync(string theme)
    {
        Current = theme;
        // The script returns what now applies, e.g. "system" comes back as "dark" or "light".
        Effective = await _js.InvokeAsync<string>("prilenix.theme.apply", theme);
        Changed?.Invoke();
    }

    /// <summary>Nach An- oder Abmeldung folgt die Oberfläche der Wahl am Konto.</summary>
    private void OnUserChanged()
    {
        var wish = _auth.User?.Theme;
        // The handler is synchronous, so the apply is started without being awaited. After
        // sign-out the user is null and the current theme stays.
        if (wish is not null && Known(wish) != Current)
            _ = ApplyAsync(Known(wish));
    }

    /// <summary>Ein unbekanntes Design fällt an das Betriebssystem zurück, statt keins zu setzen.</summary>
    private static string Known(string? theme) =>
        UiThemes.All.Contains(theme ?? "") ? theme! : "system";

    public void Dispose()
    {
        _auth.Changed -= OnUserChanged;
        // _self is null if InitializeAsync never ran.
        _self?.Dispose();
    }

    // Die Farbfolgen der saisonalen Designs; sie wechseln zusammen mit den Tafeln (ChartPalette).
    private static readonly string[] SpringPalette =
        ["#8fcdaa", "#f2b5c8", "#b9a7e0", "#f7d488", "#93c9e6", "#f3b78f", "#a9d98b", "#d3a6d8", "#8ad0c9", "#f29d9d"];

    private static readonly string[] AutumnPalette =
        ["#c65f21", "#e0a526", "#7d8f3a", "#a83a32", "#8a5a3c", "#d98a4e", "#5f7f73", "#c9b04a", "#93504f", "#b98b5e"];

    private static readonly string[] WinterPalette =
        ["#7fb6ff", "#9be0d5", "#c9b6ff", "#ffd08a", "#ff9fa9", "#8ad7f2", "#b8e39a", "#e3b5f0", "#a9bad4", "#f5f0c9"];

    private static readonly string[] ChristmasPalette =
        ["#e8505b", "#f5c35b", "#5fbf7f", "#8fc1ff", "#f08f6a", "#c99bff", "#7ad3c4", "#ff9fb5", "#d9d9d9", "#b8a36a"];

    private readonly IJSRuntime _js;
    private readonly AuthService _auth;
    private readonly IApiClient _api;
    private DotNetObjectReference<ThemeService>? _self;

    /// <summary>Was die Vorlagenseite meldet: die gewählte Oberfläche und die tatsächlich geltende.</summary>
    private sealed record State(string Theme, string Effective);
}
