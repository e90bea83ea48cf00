/*
 * Shows an announcement bar for planned maintenance, or renders nothing while no announcement is
 * loaded. Once the cascaded authentication state reports a signed-in user, a timer is started a
 * single time and fetches the announcement immediately and then every five minutes. Each tick is
 * dispatched onto the renderer through InvokeAsync. An API failure keeps whatever was shown
 * before, and a null reply hides the bar.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;

namespace PrileNix.Client.Layout;

public class MaintenanceBanner : ComponentBase, IDisposable
{
    private MaintenanceDto? _maintenance;
    private System.Threading.Timer? _timer;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private IApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var maintenance = _maintenance;
        if (maintenance is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-license-bar");
        builder.AddAttribute(2, "role", "status");
        // The start is shown as a short local date and time ("g") and the end as a short local
        // time only ("t"), both passed into the localized message.
        var from = maintenance.From.ToLocalTime().ToString("g");
        var until = maintenance.Until.ToLocalTime().ToString("t");
        builder.AddContent(3, L["Maintenance.Announced", from, until].Value);

        var note = maintenance.Note;
        if (!string.IsNullOrEmpty(note))
        {
            builder.OpenElement(4, "span");
            builder.AddMarkupContent(5, " – ");
            builder.AddContent(6, note);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A missing cascade counts as not signed in, so no polling starts.
        var authenticated = AuthenticationState is not null
            && (await AuthenticationState).User.Identity?.IsAuthenticated == true;
        // Later parameter sets return here once the timer exists; besides Dispose, nothing in this
        // class stops it, for example after sign-out.
        if (!authenticated || _timer is not null)
        {
            return;
        }
        _timer = new System.Threading.Timer(
            _ => _ = InvokeAsync(LoadAsync),
            null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
    }

    private async Task LoadAsync()
    {
        try
        {
            // A null reply clears _maintenance and hides the bar; an ApiException is swallowed and
            // leaves the previous announcement in place until a later tick succeeds.
            _maintenance = await Api.GetAsync<MaintenanceDto?>("api/maintenance");
            StateHasChanged();
        }
        catch (ApiException)
        {
        }
    }

    public void Dispose() => _timer?.Dispose();
}
