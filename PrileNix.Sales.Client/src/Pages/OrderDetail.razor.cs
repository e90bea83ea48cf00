using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Contracts;
using static PrileNix.Contracts.Dictionaries.DictionaryRules;

namespace PrileNix.Sales.Client.Pages;

/// <summary>Objednávka (detail) — read-only, incl. historie a vytvořený/uzavřený doklad.</summary>
public partial class OrderDetail : PluginComponentBase
{
    /// <summary>ID objednávky.</summary>
    [Parameter, EditorRequired] public Guid OrderId { get; set; }

    /// <summary>
    /// Null until loaded; the markup shows the loading message until then.
    /// </summary>
    SalesOrderDto? _order;

    /// <summary>Parametry pluginových slotů; bez <c>@key</c>.</summary>
    private Dictionary<string, object?> SlotParameters => new() { ["OrderId"] = OrderId };

    /// <summary>CSS odznaku stavu rezervace.</summary>
    private static string StateCss(OrderReservationState state) => state switch
    {
        OrderReservationState.Satisfied => "app-badge app-badge-success",
        OrderReservationState.NeedsMore => "app-badge app-badge-warning",
        OrderReservationState.Expired => "app-badge app-badge-danger",
        _ => "app-badge",
    };

    /// <summary>
    /// Runs again whenever OrderId changes, reloading the order and its columns.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await TryAsync(async () =>
    {
        _order = await Api.GetAsync<SalesOrderDto>($"api/sales/orders/{OrderId}");

        // Custom sloupce: políčka, která mají alespoň jedna řádka hodnotu — prázdný sloupec by stál na nic.
        var definitions = await Api.GetAsync<List<CustomFieldDto>>("api/custom-fields/sales.order-line");
        // Only definitions that at least one line has a key for become columns, in the order the
        // definitions come back; with no such keys no extra columns show.
        _lineFields = definitions.Where(f => _order.Lines.Any(l => l.CustomFields.ContainsKey(f.Key))).ToList();
    });

    /// <summary>
    /// Starts empty so the column loops have nothing to render before loading.
    /// </summary>
    private List<CustomFieldDto> _lineFields = [];
}
