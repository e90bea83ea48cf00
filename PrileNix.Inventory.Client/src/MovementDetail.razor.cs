/*
 * Shows one stock movement read-only: a table of its lines, an optional note, the number of the
 * movement it corrects, a notice when it was not entered manually, and a history view.
 * OnParametersSetAsync fetches the movement whenever MovementId changes, and BuildRenderTree draws
 * nothing until a fetched movement is stored. KeepIfCurrent drops a response whose id is no longer
 * the last one requested, so a slow earlier request cannot replace a newer movement.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client;

/// <summary>
/// Stok Hareketi Detayı — hareket satırları, not, düzeltilen hareket ve geçmiş.
/// Hareket salt okunur.
/// </summary>
public class MovementDetail : PluginComponentBase
{
    [Parameter, EditorRequired] public Guid MovementId { get; set; }

    private StockMovementDto? _movement;
    /// <summary>
    /// Id of the most recent request, set before awaiting so that KeepIfCurrent can tell whether
    /// the parameter changed while the fetch was running.
    /// </summary>
    private Guid _loaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var d = _movement;
        // Renders nothing while no movement is stored, before the first fetch completes or when it
        // stores no result.
        if (d == null)
            return;

        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");
        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        builder.OpenElement(4, "th");
        builder.AddAttribute(5, "class", "app-line-no");
        builder.AddContent(6, L["Print.No"].Value);
        builder.CloseElement();
        builder.OpenElement(7, "th");
        builder.AddContent(8, L["Common.Code"].Value);
        builder.CloseElement();
        builder.OpenElement(9, "th");
        builder.AddContent(10, L["Common.Name"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "th");
        builder.AddAttribute(12, "class", "app-number");
        builder.AddContent(13, L["Common.Quantity"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "tbody");
        // Sequence numbers 16 to 30 repeat for each row, as Blazor requires inside loops; rows
        // carry no key, so re-renders match them by position.
        foreach (var line in d.Lines)
        {
            builder.OpenElement(16, "tr");
            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "app-line-no");
            builder.AddContent(19, line.No);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n                    ");
            builder.OpenElement(21, "td");
            builder.AddContent(22, line.ProductCode);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                    ");
            builder.OpenElement(24, "td");
            builder.AddContent(25, line.ProductName);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n                    ");
            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "app-number");

            // Düzeltme hareketinde miktar ters işaretle gösterilir.
            var quantity = d.CorrectedMovementId.HasValue ? -line.Quantity : line.Quantity;
            // N2 gives two decimals in the current culture, so a line with quantity 5 on a
            // correction movement shows -5.00.
            builder.AddContent(29, quantity.ToString("N2"));
            // The value change appears only when present, in the same cell as the quantity, for
            // example 3.00 (12.50).
            builder.AddContent(30, line.ValueChange is decimal change ? $" ({change:N2})" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (d.Note != null)
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "app-message");
            builder.AddContent(33, d.Note);
            builder.CloseElement();
        }

        var correctedNumber = d.CorrectedNumber;
        if (correctedNumber != null)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "app-message");
            builder.AddContent(36, L["Inventory.Movement.Corrects"].Value);
            builder.AddContent(37, ": ");
            builder.AddContent(38, correctedNumber);
            builder.CloseElement();
        }

        // Movements that were not entered manually get a notice that they came from a document.
        if (!d.IsManual)
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "class", "app-message");
            builder.AddContent(41, L["Inventory.Movement.FromDocument"].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<DocumentHistoryView>(42);
        // The history view loads from a URL built from the movement's own Id.
        builder.AddComponentParameter(43, "Url", $"api/inventory/movements/{d.Id}/history");
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Fetches only when the id differs from the last one requested, so parent re-renders with
        // the same id cause no reload.
        if (_loaded != MovementId)
        {
            var id = MovementId;
            _loaded = id;
            await TryAsync(async () =>
                _movement = KeepIfCurrent(id, await Api.GetAsync<StockMovementDto>(
                    $"api/inventory/movements/{id}")));
        }
    }

    /// <summary>
    /// When the id is stale, this returns the movement already stored, so the assignment leaves it
    /// unchanged.
    /// </summary>
    private StockMovementDto? KeepIfCurrent(Guid id, StockMovementDto? fetched)
        => _loaded == id ? fetched : _movement;
}
