using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Charts;
using PrileNix.Contracts.Client;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Widgets;

/// <summary>
/// Quick-view chart widget for the stock dashboard: available vs reserved quantities, either per
/// product (top N, optionally filtered by the <c>warehouse</c> GUID instance setting) or — with no
/// warehouse filter — rolled up per warehouse.
/// </summary>
public partial class StockChartWidget : DashboardWidgetBase
{
    private List<Point> _data = new();

    private sealed record Point(string Label, decimal Available, decimal Reserved);

    protected override async Task LoadAsync()
    {
        var warehouse = Id("warehouse");
        // The "top" setting is clamped to 1–50, so 0 becomes 1 and 200 becomes 50.
        var top = Math.Clamp(Number("top", 10), 1, 50);

        var stock = await Api.GetAsync<List<StockLevelDto>>(
            warehouse is null ? "api/inventory/stock" : $"api/inventory/stock?warehouseId={warehouse}");

        // Without a warehouse, Take(top) limits the number of warehouses, ordered by code rather
        // than by size. With one, it keeps the products with the largest OnHand, though the bars
        // show Available and Reserved.
        _data = warehouse is null
            ? stock.GroupBy(s => s.WarehouseCode).Select(g => new Point(g.Key, g.Sum(s => s.Available), g.Sum(s => s.Reserved)))
                   .OrderBy(p => p.Label).Take(top).ToList()
            : stock.OrderByDescending(s => s.OnHand).Take(top)
                   .Select(s => new Point(s.ProductCode, s.Available, s.Reserved)).ToList();
    }
}
