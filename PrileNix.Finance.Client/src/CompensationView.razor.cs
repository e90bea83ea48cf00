/*
 * Blazor view that loads one compensation by CompensationId and lets a permitted user withdraw it.
 * Each parameter change re-checks the manage permission and reloads the record. After deletion,
 * the parent's callback or the list route takes over.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

public partial class CompensationView : PluginComponentBase
{
    [Parameter] public Guid CompensationId { get; set; }

    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public EventCallback OnDeleted { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private CompensationDto? _compensation;
    private bool _canManage;
    private DeleteDialog _delete = null!;

    /// <summary>
    /// A parent that handles OnDeleted keeps control; only without one does the view go back to the
    /// compensation list.
    /// </summary>
    private async Task OnDeletedAsync()
    {
        if (OnDeleted.HasDelegate)
        {
            await OnDeleted.InvokeAsync();
        }
        else
        {
            Navigation.NavigateTo("finance/compensations");
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Runs on every parameter change, so a new CompensationId is fetched again.
        _canManage = await HasPermissionAsync("finance.settlements.manage");
        await LoadAsync();
    }

    private Task LoadAsync() => TryAsync(async () =>
    {
        _compensation = await Api.GetAsync<CompensationDto>($"api/finance/compensations/{CompensationId}");
    });

    private async Task WithdrawAsync()
    {
        // Needs a loaded compensation; if the browser confirm returns false, no request is sent.
        if (!await JS.InvokeAsync<bool>("confirm", L["Finance.Compensation.WithdrawConfirm", _compensation!.Number].Value))
        {
            return;
        }

        if (await TryAsync(() => Api.PostAsync(
            $"api/finance/compensations/{CompensationId}/withdraw", new { }), "Finance.Compensation.Withdrawn"))
        {
            // Reached only when the withdraw succeeded. The reload runs before OnChanged so this
            // view already shows the new state.
            await LoadAsync();
            await OnChanged.InvokeAsync();
        }
    }
}
