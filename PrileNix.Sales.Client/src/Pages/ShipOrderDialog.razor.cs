using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Versand gegen einen Kundenauftrag über live wählbare Mengen: je aktive
/// Position die noch offene Menge voreingetragen, anpassbar, mit Status je Position.
/// Der Versand wird als gebuchte Warenbewegung angelegt. Über die Toleranz hinaus ist
/// nur mit Rechten zur Überlieferung und bewusster Bestätigung versendbar – der Server
/// erzwingt welche Regel tatsächlich greift.
/// </summary>
public partial class ShipOrderDialog : PluginComponentBase
{
    [Parameter] public EventCallback OnShipped { get; set; }

    private OrderShipmentDto? _shipment;
    private bool _open;
    private bool _busy;
    private bool _confirmOver;
    private bool _shipOver;

    /// <summary>Eine Versandposition mit der live eingegebenen Versandmenge.</summary>
    private sealed class LineEdit
    {
        public LineEdit(OrderShipmentLineDto item) => Item = item;

        public OrderShipmentLineDto Item { get; }

        public decimal Quantity { get; set; }
    }

    private List<LineEdit> _lines = [];

    /// <summary>Liegt mindestens eine Position über der Toleranz?</summary>
    private bool Over => _lines.Any(IsOver);

    /// <summary>Ist die Versandsperre für dieses Verfahren gelockert und zudem ein Recht
    /// zur Überlieferung da? Der Server entscheidet die eigentliche Regel, dies dient
    /// nur der Anzeige.</summary>
    private bool MayShipOver => _shipOver &&
        _shipment?.OverMode == ShipmentOverMode.Warn;

    /// <summary>
    /// Öffnet den Dialog mit den noch nicht ausgelieferten Mengen.
    /// </summary>
    public async Task OpenAsync(Guid orderId)
    {
        // Reset so that a confirmation given for one order never carries over into the next.
        _confirmOver = false;
        _shipOver = await HasPermissionAsync("sales.orders.ship_over");

        if (await TryAsync(async () =>
            _shipment = await Api.GetAsync<OrderShipmentDto>($"api/sales/orders/{orderId}/shipment")))
        {
            if (_shipment is not null)
            {
                // Keeps lines that are still open or can still take an over-delivery. False sorts
                // before true, so open lines come first, each group in server order.
                _lines = _shipment.Lines
                    .Where(l => l.Open > 0 || l.MaxQuantity > 0)
                    .OrderBy(l => l.Open <= 0)
                    .Select(l => new LineEdit(l) { Quantity = l.Open })
                    .ToList();

                _open = true;
            }
        }

        StateHasChanged();
    }

    private static bool IsOver(LineEdit line) => line.Quantity > line.Item.MaxQuantity;

    /// <summary>
    /// Over takes precedence. A zero quantity shows Nothing only while something is still open,
    /// otherwise Done. Below MinQuantity is Partly, e.g. Min 10 with 8 entered.
    /// </summary>
    private static string State(LineEdit line) =>
        IsOver(line) ? "Sales.Shipping.Over"
        : line.Quantity <= 0 ? (line.Item.Open > 0 ? "Sales.Shipping.Nothing" : "Sales.Shipping.Done")
        : line.Quantity < line.Item.MinQuantity ? "Sales.Shipping.Partly"
        : "Sales.Shipping.Done";

    private static string Css(LineEdit line) => State(line) switch
    {
        "Sales.Shipping.Over" => "app-badge app-badge-danger",
        "Sales.Shipping.Done" => "app-badge app-badge-success",
        "Sales.Shipping.Partly" => "app-badge app-badge-warning",
        _ => "app-badge",
    };

    /// <summary>
    /// Legt die eingegebenen Mengen als gebuchten Versand an. Eine Überlieferung wird nur
    /// als bestätigt gemeldet, wenn eine vorliegt und der Bearbeiter sie bewusst
    /// bestätigt hat.
    /// </summary>
    private async Task ShipAsync()
    {
        _busy = true;
        try
        {
            var request = new ShipSalesOrderRequest
            {
                Lines = _lines
                    .Where(l => l.Quantity > 0)
                    .Select(l => new ShipmentLineRequest
                    {
                        ProductId = l.Item.ProductId,
                        Quantity = l.Quantity,
                    })
                    .ToList(),
                ConfirmOver = Over && _confirmOver,
            };

            OrderShipmentResult? result = null;

            if (await TryAsync(async () =>
                    result = await Api.PostAsync<OrderShipmentResult>(
                        $"api/sales/orders/{_shipment!.OrderId}/ship", request))
                && result is not null)
            {
                // Closes only when a result comes back. On failure the entered quantities stay for
                // another try.
                _open = false;
                Notifier.Success(L[result.Completed ? "Sales.Shipping.ShippedAll" : "Sales.Shipping.ShippedPart",
                    result.MovementNumber]);
                await OnShipped.InvokeAsync();
            }
        }
        finally
        {
            // Also runs on exceptions, so the button becomes usable again.
            _busy = false;
        }
    }
}
