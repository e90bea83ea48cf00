/*
 * Blazor wrapper that shows its child content only to signed-in users. When no session exists, it
 * sends the browser to the configured login page with a return path.
 */
using Microsoft.AspNetCore.Components;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// Giriş gerektiren portal sayfalarına sarılır; oturum yoksa giriş sayfasına döndürür.
/// Sarılmış içerik girişsiz render edilmez.
/// </summary>
public class RequireSignIn : ComponentBase
{
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IPortalSession Session { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        // If no PortalAuthOptions is registered, nothing redirects and the page stays blank. The
        // return path is escaped, so orders?id=5 becomes orders%3Fid%3D5.
        if (!Session.IsSignedIn && Services.GetService(typeof(PortalAuthOptions)) is PortalAuthOptions auth)
            Navigation.NavigateTo(auth.LoginPage + "?return=" + Uri.EscapeDataString(Navigation.ToBaseRelativePath(Navigation.Uri)));
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Session.IsSignedIn)
            __builder.AddContent(0, ChildContent);
    }
}
