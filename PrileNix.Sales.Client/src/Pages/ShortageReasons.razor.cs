/*
 * Lists shortage reasons from the sales orders API and lets the user add, edit or delete them in a
 * form. The ribbon and row actions call Open to fill _model and show the form. SaveAsync sends
 * _model and DeleteAsync removes a reason by code; each reloads the list only when TryAsync
 * reports success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>Shortage reasons — code, name, active. Simple-list page.</summary>
[Authorize(Policy = "Permission:sales.orders.manage")]
[Route("/sales/shortage-reasons")]
public partial class ShortageReasons : PluginComponentBase
{
    private List<ShortageReasonDto> _reasons = [];
    private SaveShortageReasonRequest _model = new();
    private bool _open;
    private bool _editing;

    private readonly IReadOnlyList<RibbonAction> _ribbon;
    private readonly IReadOnlyList<ListAction<ShortageReasonDto>> _actions;

    /// <summary>Creates the shortage reason list page.</summary>
    public ShortageReasons()
    {
        _ribbon = [RibbonAction.Create("sales.shortage-reason.new", "Common.Add", () => Open(null))];
        _actions = [
            SimpleListActions.Edit<ShortageReasonDto>("sales.shortage-reason.edit",
                r => { Open(r); StateHasChanged(); }),
            SimpleListActions.Delete<ShortageReasonDto>("sales.shortage-reason.delete",
                async r => { await DeleteAsync(r); StateHasChanged(); })
        ];
    }

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
        _reasons = await Api.GetAsync<List<ShortageReasonDto>>("api/sales/orders/shortage-reasons"));

    private void Open(ShortageReasonDto? reason)
    {
        // Records whether the form holds an existing reason or a new one.
        _editing = reason is not null;
        // A new reason's order goes after the loaded ones in steps of ten, so with three reasons
        // loaded it gets 40.
        _model = reason is null
            ? new SaveShortageReasonRequest { Order = (_reasons.Count + 1) * 10 }
            : new SaveShortageReasonRequest
            {
                Code = reason.Code, Name = reason.Name, IsActive = reason.IsActive,
                Order = reason.Order
            };
        _open = true;
    }

    private async Task SaveAsync()
    {
        // New and edited reasons are both sent with PUT to the same address.
        if (await TryAsync(() => Api.PutAsync("api/sales/orders/shortage-reasons", _model), "Common.Saved"))
        {
            // The form closes only on success, so a failed save keeps the user's input.
            _open = false;
            await LoadAsync();
        }
    }

    private async Task DeleteAsync(ShortageReasonDto reason)
    {
        // The code is escaped so it stays one path segment even if it holds a slash.
        if (await TryAsync(() => Api.DeleteAsync("api/sales/orders/shortage-reasons/" + Uri.EscapeDataString(reason.Code)), "Common.Deleted"))
        {
            await LoadAsync();
        }
    }
}
