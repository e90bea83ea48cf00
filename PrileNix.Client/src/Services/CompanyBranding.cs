using System.Net.Http;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// The tenant's own logo, fetched from the server as raw bytes.
/// An absent logo reads as <see langword="null"/>, and a holder that has none falls back to its icon.
/// </summary>
public sealed class CompanyBranding : IDisposable
{
    private readonly AuthService _auth;
    private readonly IApiClient _api;
    /// <summary>
    /// Shared by every EnsureLoadedAsync caller until the user changes, so concurrent callers await
    /// one fetch. Null means none has started.
    /// </summary>
    private Task? _loading;

    public CompanyBranding(AuthService auth, IApiClient api)
    {
        _auth = auth;
        _api = api;
        _auth.Changed += OnUserChanged;
    }

    /// <summary>The logo as a data URL, or null while there is none or it has not been loaded.</summary>
    public string? Logo { get; private set; }

    /// <summary>Fires when <see cref="Logo"/> changes.</summary>
    public event Action? Changed;

    /// <summary>The first authenticated load fetches, anything after that is free.</summary>
    public Task EnsureLoadedAsync() => _auth.User is null ? Task.CompletedTask : _loading ??= RefreshAsync();

    /// <summary>Explicit re-fetch, used after the logo has been changed.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            byte[] bytes = await _api.GetBytesAsync("api/company/logo");
            // An empty body means no logo. Only the first byte is checked, because 0x89 opens the
            // PNG signature.
            Logo = bytes.Length == 0
                ? null
                // A PNG announces itself, anything else is taken for a jpeg.
                : $"data:{(bytes[0] == 0x89 ? "image/png" : "image/jpeg")};base64,{Convert.ToBase64String(bytes)}";
        }
        // Not an error: the fallback icon is the intended state, and nothing needs telling.
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            Logo = null;
        }
        // Changed fires after a failure too, so holders redraw with the fallback icon.
        Changed?.Invoke();
    }

    private void OnUserChanged()
    {
        // The next EnsureLoadedAsync then fetches for the new user, and the previous user's logo
        // is never shown meanwhile.
        _loading = null;
        Logo = null;
        Changed?.Invoke();
    }

    public void Dispose() => _auth.Changed -= OnUserChanged;
}
