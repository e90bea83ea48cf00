using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// Portal grants are deliberately NOT part of the customer dialog's save request: they are
/// account objects with their own 2FA, activation and reset, so this panel calls its own
/// endpoints.
///
/// Rendered by the customers grid's DETAIL SECTION for the expanded row, so it only mounts
/// when someone actually opens it; <see cref="CustomerId"/> is the one the grid passes down.
/// </summary>
public partial class CustomerPortal : PluginComponentBase
{
    [Parameter] public Guid CustomerId { get; set; }

    List<PortalAccountDto>? _accounts;
    InvitePortalRequest _invite = new();
    bool _canManage;

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Permission and list are re-read on every parameter set, so a new CustomerId shows its
        // own accounts.
        _canManage = await HasPermissionAsync("sales.portal.manage");
        await LoadAsync();
    }

    async Task LoadAsync() => await TryAsync(async () =>
        _accounts = await Api.GetAsync<List<PortalAccountDto>>(
            $"api/sales/customers/{CustomerId}/portal-accounts"));

    async Task InviteAsync(string email)
    {
        var request = new InvitePortalRequest
        {
            Email = email.Trim(),
            Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
        };

        if (await TryAsync(() => Api.PostAsync<CreatedResponse>(
            $"api/sales/customers/{CustomerId}/portal-accounts", request)))
        {
            Notifier.Success(L["Sales.Portal.Invited", request.Email]);
            // The form is cleared only on success, so a failed invite keeps the typed address.
            _invite = new InvitePortalRequest();
            // The list is re-fetched after each change rather than patched locally.
            await LoadAsync();
        }
    }

    async Task SetActiveAsync(PortalAccountDto account, bool isActive)
    {
        if (await TryAsync(() => Api.PutAsync(
            $"api/sales/portal-accounts/{account.Id}", new SetPortalAccountRequest { IsActive = isActive }), "Common.Saved"))
        {
            await LoadAsync();
        }
    }

    async Task ResetTwoFactorAsync(PortalAccountDto account)
    {
        if (await TryAsync(() => Api.PostAsync(
            $"api/sales/portal-accounts/{account.Id}/reset-2fa", new { }), "Sales.Portal.TwoFactorReset"))
        {
            // The re-invite runs only after the reset succeeds, giving the same address fresh
            // credentials in one step.
            await InviteAsync(account.Email);
        }
    }
}
