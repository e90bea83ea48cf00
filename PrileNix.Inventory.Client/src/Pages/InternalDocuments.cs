/*
 * Shows a filtered list of internal stock movement documents and ribbon actions for creating new
 * ones. On initialization it builds the type filter options, adds one create action per allowed
 * type, loads warehouses, reasons and options in sequence, and then fetches the list. The filter
 * fields are read by LoadAsync, which turns the ones that are set into a query string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.DropDowns;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages;

/// <summary>
/// Internal operations list with filters (type, warehouse, reason, cost
/// center, employee and date range).
/// </summary>
[Authorize(Policy = "Permission:inventory.movements.view")]
[Route("/inventory/internal")]
public partial class InternalDocuments : PluginComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Rows from the last LoadAsync call; each call replaces the whole list.
    /// </summary>
    private List<StockMovementDto> _documents = [];

    private List<WarehouseDto> _warehouses = [];

    private List<MovementReasonDto> _reasons = [];

    private InternalOptionsDto? _options;

    private List<SelectOption<StockMovementType?>> _types = [];

    private IReadOnlyList<RibbonAction> _ribbon = [];

    /// <summary>
    /// Filter values, all null at start; null means the filter is left out of the query.
    /// </summary>
    private StockMovementType? _type;

    private Guid? _warehouseId;

    private string? _reason;

    private Guid? _costCenterId;

    private Guid? _employeeId;

    private DateOnly? _from;

    private DateOnly? _to;

    protected override async Task OnInitializedAsync()
    {
        // Labels come from L.Enum, so each option shows the localized enum name.
        _types = [.. InternalStockDocuments.Types.Select(t => new SelectOption<StockMovementType?>(t, L.Enum(t)))];

        if (await HasPermissionAsync("inventory.internal.manage"))
        {
            // Write-off needs this extra permission on top of the manage permission checked above.
            var writeOff = await HasPermissionAsync("inventory.write-off");
            // A type gets an action only if the permission and the DocumentTypes switch both allow
            // it; types other than WriteOff and Repack pass the switch unconditionally. For Repack
            // the key is "inventory.internal.new.Repack".
            _ribbon = [.. InternalStockDocuments.Types
                .Where(t => t != StockMovementType.WriteOff || writeOff)
                .Where(t => t switch
                {
                    StockMovementType.WriteOff => DocumentTypes.IsEnabled("inventory.write-off"),
                    StockMovementType.Repack => DocumentTypes.IsEnabled("inventory.repack"),
                    _ => true,
                })
                .Select(type => new RibbonAction
                {
                    Key = "inventory.internal.new." + type,
                    LabelKey = "Inventory.Internal.Short." + type,
                    Icon = "e-icons e-plus",
                    Color = type == StockMovementType.WriteOff ? ActionColor.Danger : ActionColor.Default,
                    Group = "new",
                    Run = () =>
                    {
                        // The type's enum name becomes the last segment of the creation route.
                        Navigation.NavigateTo($"inventory/internal/new/{type}");
                        return Task.CompletedTask;
                    },
                    Receiver = this,
                })];
        }

        await TryAsync(async () =>
        {
            _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");
            _reasons = await Api.GetAsync<List<MovementReasonDto>>("api/inventory/internal/reasons");
            _options = await Api.GetAsync<InternalOptionsDto>("api/inventory/internal/options");
        });

        // On first load every filter is null, so the request is "api/inventory/internal?" with an
        // empty query.
        await LoadAsync();
    }

    private Task LoadAsync()
    {
        var query = new List<string>();
        // Values that are null or turn into an empty string are skipped; the others are
        // URI-escaped, so _type = Repack adds "type=Repack".
        void Add(string name, object? value)
        {
            var text = value?.ToString();
            if (!string.IsNullOrEmpty(text)) query.Add($"{name}={Uri.EscapeDataString(text)}");
        }

        Add("type", _type);
        Add("warehouseId", _warehouseId);
        Add("reason", _reason);
        Add("costCenterId", _costCenterId);
        Add("employeeId", _employeeId);
        // Dates are sent as yyyy-MM-dd, not in the current culture's format.
        Add("from", _from?.ToString("yyyy-MM-dd"));
        Add("to", _to?.ToString("yyyy-MM-dd"));

        return TryAsync(async () => _documents = await Api.GetAsync<List<StockMovementDto>>(
            $"api/inventory/internal?{string.Join('&', query)}"));
    }
}
