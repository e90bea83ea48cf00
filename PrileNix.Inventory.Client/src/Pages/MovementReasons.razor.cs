/*
 * Lists movement reason codes loaded from the internal reasons endpoint, edits them in a dialog,
 * and deletes them by code. The constructor wires the toolbar and list actions to Open and
 * DeleteAsync. Open fills _model and sets _open, and SaveAsync sends _model with a PUT. After each
 * successful save or delete, LoadAsync refetches the whole list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages;

/// <summary>
/// İç Hareket Nedenleri: stok hareketlerinin kaydedilebildiği neden kodları. Neden,
/// hangi stok belge türlerinde kullanılabileceğini belirleyen, isim / aktif / sıra
/// dışında tür ilişkisi de taşıyan bir katalogdur.
/// Liste ortak SimpleList üzerinden (toolbar, takım çubuğu, sağ tık, klavye).
/// </summary>
public partial class MovementReasons : PluginComponentBase
{
    private List<MovementReasonDto> _reasons = new();

    private readonly IReadOnlyList<RibbonAction> _ribbon;

    private readonly IReadOnlyList<ListAction<MovementReasonDto>> _actions;

    private List<SelectOption<StockMovementType>> _types = new();
    private SaveMovementReasonRequest _model = new();
    private bool _open;
    private bool _editing;

    public MovementReasons()
    {
        _ribbon =
        [
            RibbonAction.Create("inventory.reason.new", "Common.Add", () => Open(null))
        ];

        _actions =
        [
            SimpleListActions.Edit<MovementReasonDto>("inventory.reason.edit",
                r => { Open(r); StateHasChanged(); }),
            SimpleListActions.Delete<MovementReasonDto>("inventory.reason.delete",
                async r => { await DeleteAsync(r); StateHasChanged(); })
        ];
    }

    protected override Task OnInitializedAsync()
    {
        // Dropdown options come from InternalStockDocuments.Types with localized labels, built
        // before the first load.
        _types = InternalStockDocuments.Types
            .Select(t => new SelectOption<StockMovementType>(t, L.Enum(t))).ToList();
        return LoadAsync();
    }

    private Task LoadAsync() =>
        TryAsync(async () => _reasons = await Api.GetAsync<List<MovementReasonDto>>("api/inventory/internal/reasons"));

    private void Open(MovementReasonDto? reason)
    {
        _editing = reason is not null;
        // A new reason gets an order after the current count. With 3 reasons it is (3 + 1) * 10 =
        // 40. When editing, ToList copies the types, so dialog changes do not touch the listed
        // item.
        _model = reason is null
            ? new SaveMovementReasonRequest { Order = (_reasons.Count + 1) * 10 }
            : new SaveMovementReasonRequest
            {
                Code = reason.Code,
                Name = reason.Name,
                Types = reason.Types.ToList(),
                IsActive = reason.IsActive,
                Order = reason.Order
            };
        _open = true;
    }

    private async Task SaveAsync()
    {
        // If the save fails, the dialog stays open and keeps the entered values.
        if (await TryAsync(() => Api.PutAsync("api/inventory/internal/reasons", _model), "Common.Saved"))
        {
            _open = false;
            await LoadAsync();
        }
    }

    private async Task DeleteAsync(MovementReasonDto reason)
    {
        // The code is escaped because it is a URL path segment, so a "/" in it is sent as "%2F".
        if (await TryAsync(() => Api.DeleteAsync("api/inventory/internal/reasons/" + Uri.EscapeDataString(reason.Code)), "Common.Deleted"))
            await LoadAsync();
    }
}
