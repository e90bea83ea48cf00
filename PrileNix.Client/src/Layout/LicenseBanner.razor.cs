/*
 * Loads the license notice once the user is authenticated, fetching it on parameter set, and
 * records whether that user holds the license-view permission claim.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;

namespace PrileNix.Client.Layout;

/// <summary>
/// Ewentualne ostrzeżenia licencyjne (wygaśnięcie, tryb Grace, ReadOnly) z endpointu
/// /api/license/notice.
/// </summary>
public partial class LicenseBanner : ComponentBase
{
    [Inject] IStringLocalizer L { get; set; } = null!;
    [Inject] IApiClient Api { get; set; } = null!;

    [CascadingParameter] Task<AuthenticationState>? AuthenticationState { get; set; }

    LicenseNoticeDto? _notice;
    bool _canView;

    protected override async Task OnParametersSetAsync()
    {
        var user = AuthenticationState is null ? null : (await AuthenticationState).User;
        // Returns early for anonymous users, including when no authentication state is cascaded,
        // or once a notice is loaded; a failed request leaves _notice null, so the next parameter
        // set tries again.
        if (user?.Identity?.IsAuthenticated != true || _notice is not null)
            return;

        _canView = user.HasClaim("permission", "core.license.view");
        try
        {
            _notice = await Api.GetAsync<LicenseNoticeDto>("api/license/notice");
        }
        catch (ApiException)
        {
            // Bez ostrzeżeń.
        }
    }
}
