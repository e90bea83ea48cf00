using PrileNix.Contracts.Client;
using PrileNix.Contracts.Lists;

namespace PrileNix.Client.Services;

/// <summary>
/// Which ribbon layout and filter panel position the user picked, read from their user
/// document rather than from a fact of its own. The ribbon falls back to the company's
/// choice while the user has none.
/// </summary>
public sealed class ListAppearanceService : IListAppearance, IDisposable
{
    private readonly AuthService _auth;
    private readonly IApiClient _api;
    private RibbonPosition? _user;
    private RibbonPosition _company;
    private ListPanelPosition _panel;

    public ListAppearanceService(AuthService auth, IApiClient api)
    {
        _auth = auth;
        _api = api;
        _auth.Changed += OnUserChanged;
        // Runs once here so the values start from whoever is already signed in.
        OnUserChanged();
    }

    /// <summary>What the ribbon renders with — the user's own choice, else the company's.</summary>
    public RibbonPosition Position => _user ?? _company;

    /// <summary>Null while the user leaves it to the company.</summary>
    public RibbonPosition? UserPosition => _user;

    public RibbonPosition CompanyPosition => _company;

    public ListPanelPosition PanelPosition => _panel;

    public event Action? Changed;

    /// <summary>Saves the filter panel position and announces it.</summary>
    public async Task SetPanelAsync(ListPanelPosition position)
    {
        // The PUT comes first. If it throws, the local value and listeners keep the old position.
        await _api.PutAsync("api/auth/me/filter-panel", new SaveListPanelPositionRequest(position));
        _panel = position;
        Changed?.Invoke();
    }

    /// <summary>Saves the user's own ribbon position (null leaves it to the company) and announces it.</summary>
    public async Task SetAsync(RibbonPosition? position)
    {
        // Same order as above. Null clears the user's own choice, so Position falls back to the
        // company's.
        await _api.PutAsync("api/auth/me/ribbon", new SaveRibbonPositionRequest(position));
        _user = position;
        Changed?.Invoke();
    }

    private void OnUserChanged()
    {
        _user = _auth.User?.RibbonPosition;
        // With no user, or no company choice, the ribbon defaults to Strip and the panel to Side.
        // _user stays null, so Position shows the company value.
        _company = _auth.User?.CompanyRibbonPosition ?? RibbonPosition.Strip;
        _panel = _auth.User?.FilterPanelPosition ?? ListPanelPosition.Side;
        Changed?.Invoke();
    }

    public void Dispose() => _auth.Changed -= OnUserChanged;
}
