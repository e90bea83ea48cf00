/*
 * Manages points of sale: loads points, warehouses and users from the API, opens an editor with
 * either defaults or a copy of a row, and saves it. The editor state lives in shared fields. The
 * edit id picks POST or PUT, and the chosen user and warehouse ids are held apart from the model
 * until save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>Points of sale — sales.points.manage.</summary>
[Authorize(Policy = "Permission:sales.points.manage")]
[Route("/sales/points-of-sale")]
public partial class PointsOfSale
{
    private List<PointOfSaleDto> _points = new();
    private List<WarehouseLookup> _warehouses = new();
    private Guid[] _warehouseIds = Array.Empty<Guid>();
    private List<PointOfSaleUserDto> _users = new();
    /// <summary>
    /// Null while creating a point; otherwise the id of the point being edited, which makes
    /// SaveAsync use PUT instead of POST.
    /// </summary>
    private Guid? _editingId;
    private SavePointOfSaleRequest _model = new();
    private bool _open;
    private Guid[] _userIds = Array.Empty<Guid>();

    protected override Task OnInitializedAsync() => LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
    {
        _points = await Api.GetAsync<List<PointOfSaleDto>>("api/sales/points-of-sale");
        _warehouses = await Api.GetAsync<List<WarehouseLookup>>("api/inventory/warehouses");
        _users = await Api.GetAsync<List<PointOfSaleUserDto>>("api/sales/points-of-sale/users");
    });

    private void Open(PointOfSaleDto? point)
    {
        _editingId = point?.Id;
        // A new point defaults to the first active warehouse, or Guid.Empty if none, and to an
        // order 10 above the highest existing one. For example, orders 10 and 30 give 40, and with
        // no points it gets 10.
        _model = point is null
            ? new SavePointOfSaleRequest
            {
                WarehouseId = _warehouses.FirstOrDefault(w => w.IsActive)?.Id ?? Guid.Empty,
                Order = _points.Select(p => p.Order).DefaultIfEmpty(0).Max() + 10,
            }
            : new SavePointOfSaleRequest
            {
                Code = point.Code, Name = point.Name,
                WarehouseId = point.WarehouseId, UseCompanyAddress = point.UseCompanyAddress,
                Street = point.Street,
                PostalCode = point.PostalCode, City = point.City, Country = point.Country,
                IsActive = point.IsActive, Order = point.Order,
                IssuesReceipts = point.IssuesReceipts,
            };
        _userIds = point?.Users.Select(u => u.UserId).ToArray() ?? Array.Empty<Guid>();
        // When editing, the point's warehouse list is copied. A new point starts with only its
        // default warehouse, or none when no active warehouse exists.
        _warehouseIds = point?.WarehouseIds.ToArray()
            ?? (_model.WarehouseId == Guid.Empty ? Array.Empty<Guid>() : new[] { _model.WarehouseId });
        _open = true;
    }

    [Inject] private CurrentPointOfSale Current { get; set; } = null!;

    private async Task SaveAsync()
    {
        // Selections are copied into the model only here, because the editor binds them to
        // separate arrays.
        _model.UserIds = _userIds.ToList();
        _model.WarehouseIds = _warehouseIds.ToList();
        if (await TryAsync(
            () => _editingId is null
                ? Api.PostAsync("api/sales/points-of-sale", _model)
                : Api.PutAsync($"api/sales/points-of-sale/{_editingId}", _model), "Common.Saved"))
        {
            // Only after a successful save is the current point-of-sale service reloaded and
            // awaited, before this page refetches its lists.
            _open = false;
            Current.Reload();
            await Current.EnsureLoadedAsync();
            await LoadAsync();
        }
    }

    private readonly IReadOnlyList<ListAction<PointOfSaleDto>> _actions;

    private readonly IReadOnlyList<RibbonAction> _ribbon;

    public PointsOfSale()
    {
        // The inline edit action opens the editor for the clicked row and then asks for a rerender
        // so it shows.
        _actions =
        [
            new() { Key = "sales.point.edit", LabelKey = "Common.Edit", Icon = "e-icons e-edit",
                    Placement = ListActionPlacement.Inline,
                    Run = row => { Open(row); StateHasChanged(); return Task.CompletedTask; } },
        ];
        _ribbon =
        [
            RibbonAction.Create("sales.point.new", "Sales.PointOfSale.New", () => Open(null)),
        ];
    }

    private sealed record WarehouseLookup(Guid Id, string Code, string Name, bool IsActive);
}
