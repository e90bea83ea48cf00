using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace PrileNix.Client.Layout;

/// <summary>
/// A banner under the application shell warning that the page is not served
/// over HTTPS (851). Shown to anyone when <see cref="Always"/>, otherwise to
/// operators only — an ordinary user is not the one to fix it.
/// </summary>
public class InsecureBanner : ComponentBase
{
    [Inject] private IStringLocalizer L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>True to show the banner to every visitor anyway —
    /// e.g. on the login page, which any visitor reaches.</summary>
    [Parameter]
    public bool Always { get; set; }

    /// <summary>
    /// Null when no authentication state is cascaded; the banner then treats the user as having no
    /// permission.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    private bool _canManage;

    /// <summary>The site is addressed without TLS and not on the local machine.</summary>
    private bool Insecure => new Uri(Navigation.BaseUri) is { Scheme: "http", IsLoopback: false };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Insecure && (Always || _canManage))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-license-bar");
            builder.AddAttribute(2, "role", "status");
            builder.AddContent(3, L["App.NoHttps"].Value);
            builder.CloseElement();
        }
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        var user = AuthenticationState is null ? null : (await AuthenticationState).User;
        // Only holders of the core.plugins.manage permission see the banner when Always is false.
        _canManage = user?.HasClaim("permission", "core.plugins.manage") ?? false;
    }
}
