using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Allgemeine Rückspeicherung der Oberfläche (Designentscheidung 12.13): je Benutzer (20.13); die
/// Firmenwerte gelten für alle Benutzer der Firma und tragen nur Vorgaben (20.15).
///
/// Laden beim Anmelden, danach lokal; geändert wird mit dem Speichern. Einmalig fragt
/// <see cref="EnsureLoadedAsync"/>, weil der Anbieter mehrfach im Baum steckt.
/// </summary>
public sealed class UiStateService : IUiState, IDisposable
{
    public UiStateService(AuthService auth, IApiClient api)
    {
        _auth = auth;
        _api = api;
        _auth.Changed += OnUserChanged;
    }

    /// <summary>
    /// Concurrent callers share one load per user. Without a user nothing is cached, so a later
    /// call after sign-in loads.
    /// </summary>
    public Task EnsureLoadedAsync() =>
        _auth.User is null ? Task.CompletedTask : _loading ??= LoadAsync();

    public T? Get<T>(string key) => Read<T>(_mine, key);

    public T? Company<T>(string key) => Read<T>(_company, key);

    public async Task SetAsync<T>(string key, T value)
    {
        var json = JsonSerializer.Serialize(value, ApiJson.Options);
        // Compares serialized JSON, so setting an equal value sends no request.
        if (_mine.TryGetValue(key, out var current) && current == json)
            return;

        // Stored locally before the PUT so readers see the value at once, even if the save fails.
        _mine[key] = json;
        try
        {
            await _api.PutAsync($"api/ui-state/{Uri.EscapeDataString(key)}", new SaveUiStateRequest(json));
        }
        catch (ApiException)
        {
            // Ein fehlgeschlagenes Speichern bleibt für die laufende Sitzung lokal wirksam.
        }
    }

    public async Task RemoveAsync(string key)
    {
        // The local entry is gone even if the server delete throws.
        _mine.Remove(key);
        await _api.DeleteAsync($"api/ui-state?key={Uri.EscapeDataString(key)}");
    }

    /// <summary>Vergisst alles unter einem Schlüssel-Präfix.</summary>
    public async Task RemovePrefixAsync(string prefix)
    {
        // ToList takes a snapshot; removing entries while enumerating Keys would throw.
        foreach (var key in _mine.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _mine.Remove(key);
        await _api.DeleteAsync($"api/ui-state?prefix={Uri.EscapeDataString(prefix)}");
    }

    public async Task SetCompanyAsync<T>(string key, T? value)
    {
        // Null drops the company default. The local copy changes only after the server accepted
        // the delete.
        if (value is null)
        {
            await _api.DeleteAsync($"api/ui-state/company?key={Uri.EscapeDataString(key)}");
            _company.Remove(key);
            return;
        }

        var json = JsonSerializer.Serialize(value, ApiJson.Options);
        await _api.PutAsync($"api/ui-state/company/{Uri.EscapeDataString(key)}", new SaveUiStateRequest(json));
        // Written locally only after the PUT succeeds, so a failure keeps the previous value.
        _company[key] = json;
    }

    /// <summary>
    /// Unter welcher Form ein Vorgang erscheint (23.8): die eigene Vorgabe des Benutzers vor der
    /// Firmenvorgabe des Administrators (21.11), sonst das Fenster aus 19.19.
    /// </summary>
    public string OpenMode(string formKey, string fallback = "window")
    {
        var key = UiStateKeys.OpenAs(formKey);
        // E.g. no own entry and a company value "tab" gives "tab"; with neither, the fallback
        // applies.
        return Get<string>(key) ?? Company<string>(key) ?? fallback;
    }

    private async Task LoadAsync()
    {
        try
        {
            var state = await _api.GetAsync<UiStateDto>("api/ui-state");
            _mine = new Dictionary<string, string>(state.Mine);
            _company = new Dictionary<string, string>(state.Company);
        }
        catch (ApiException)
        {
            // Schlägt das Laden fehl, bleiben die Werte leer; der nächste Aufruf lädt erneut.
            _loading = null;
        }
    }

    private static T? Read<T>(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var json)) return default;
        // A value that cannot be read as T yields default instead of throwing.
        try { return JsonSerializer.Deserialize<T>(json, ApiJson.Options); }
        catch (JsonException) { return default; }
    }

    private void OnUserChanged()
    {
        // A new user starts empty, and the next EnsureLoadedAsync loads that user's values.
        _mine = [];
        _company = [];
        _loading = null;
    }

    public void Dispose() => _auth.Changed -= OnUserChanged;

    private readonly AuthService _auth;
    private readonly IApiClient _api;
    private Task? _loading;
    private Dictionary<string, string> _mine = new();
    private Dictionary<string, string> _company = new();
}
