using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Holds the ribbon's "N" badge: lit once per release, until the user has opened the changelog.
/// </summary>
public sealed class ChangelogNotice(IUiState state, AppVersion version, BrandInfo brand)
{
    /// <summary>Fires when <see cref="IsNew"/> changes.</summary>
    public event Action? Changed;

    /// <summary>White label hides version numbers — the badge goes out too.</summary>
    public bool Hidden => brand.HidesChangesOf(version.Value);

    public bool IsNew { get; private set; }

    /// <summary>Loads the state and works the badge out.</summary>
    public async Task CheckAsync()
    {
        await state.EnsureLoadedAsync();
        // The badge lights only when the version is known, not hidden, and different from the one
        // last recorded as seen. A null version leaves it dark.
        Set(!Hidden && version.Value is { } current && state.Get<string>("changelog:seen") != current);
    }

    /// <summary>The changelog is open, so whatever was new now isn't.</summary>
    public async Task SeenAsync(string current)
    {
        // The badge goes out before the save is awaited, so it clears at once even while the save
        // is still running.
        Set(false);
        await state.SetAsync("changelog:seen", current);
    }

    private void Set(bool value)
    {
        // Changed fires only on a real flip, so repeated checks don't redraw listeners.
        if (IsNew == value)
        {
            return;
        }
        IsNew = value;
        Changed?.Invoke();
    }
}
