using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client;

/// <summary>
/// The warehouse filter for the module's pages. Loads the warehouse list once; the bound
/// <see cref="WarehouseDto"/> is null for "all warehouses". Presentational — the host owns the
/// filter state.
/// </summary>
public partial class WarehouseFilter : PluginComponentBase
{
    private List<WarehouseDto> _warehouses = [];

    [Parameter]
    public WarehouseDto? Value { get; set; }

    [Parameter]
    public EventCallback<WarehouseDto?> ValueChanged { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await TryAsync(async () => _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses"));
    }

    /// <summary>
    /// The dropdown works on Guid ids; this maps the chosen id back to its WarehouseDto for the
    /// host.
    /// </summary>
    private Task OnChangedAsync(Syncfusion.Blazor.DropDowns.ChangeEventArgs<Guid?, WarehouseDto> args)
    {
        var id = args.Value;
        // Clearing gives null, meaning all warehouses; an id missing from the loaded list also
        // yields null.
        return ValueChanged.InvokeAsync(id is null ? null : _warehouses.FirstOrDefault(w => w.Id == id));
    }
}
