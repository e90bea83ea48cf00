using Microsoft.AspNetCore.Components;

namespace PrileNix.Client.Layout;

/// <summary>
/// The catch-all page — sending everything unknown to the login.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// "login" is relative, so it resolves against the app's base URI rather than the current path.
    /// </summary>
    protected override void OnInitialized() => Navigation.NavigateTo("login");
}
