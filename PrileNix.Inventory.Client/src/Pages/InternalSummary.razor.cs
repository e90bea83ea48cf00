/*
 * Renders a summary table of internal stock movements with filter controls and a totals footer. On
 * first load it fetches the warehouse list for the filter dropdown, then fetches the summary rows
 * for the default date range. After that, rows reload only when Refresh is clicked, because the
 * date pickers, warehouse dropdown and checkbox only write their fields. The render tree is built
 * by hand. Date pickers and table cells go through helpers that wrap each one in a region, so
 * their inner sequence numbers can restart at zero without clashing with the page's own.
 */
namespace PrileNix.Inventory.Client.Pages;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

[Authorize(Policy = "Permission:inventory.movements.view")]
[Route("/inventory/internal/summary")]
public class InternalSummary : PluginComponentBase
{
    private List<InternalSummaryRowDto> _rows = new();
    private List<WarehouseDto> _warehouses = new();
    /// <summary>
    /// Starts on the first day of the current month, and _to starts today, so the first load covers
    /// the month to date.
    /// </summary>
    private DateOnly _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateOnly _to = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Null means no warehouse filter, and the dropdown's clear button sets it back to null.
    /// </summary>
    private Guid? _warehouseId;
    /// <summary>
    /// Sent to the server as the all flag of the summary query.
    /// </summary>
    private bool _all;

    protected override async Task OnInitializedAsync()
    {
        // Warehouses load before the first summary fetch, each in its own TryAsync call.
        await TryAsync(async () =>
        {
            _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");
        });
        // Runs the initial summary fetch with the default filters.
        await LoadAsync();
    }

    /// <summary>
    /// Replaces _rows with the server's result. The dates are written as yyyy-MM-dd, and the flag
    /// is written as a lower-case literal because bool.ToString would give "True". The warehouseId
    /// parameter is appended only when a warehouse is selected.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
        _rows = await Api.GetAsync<List<InternalSummaryRowDto>>(
            $"api/inventory/internal/summary?from={_from:yyyy-MM-dd}&to={_to:yyyy-MM-dd}&all={(_all ? "true" : "false")}"
                + (_warehouseId is { } w ? $"&warehouseId={w}" : "")));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var title = (string)L["Inventory.Internal.Summary"];

        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Text(title));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "href", "inventory/internal");
        builder.AddContent(8, (string)L["Inventory.Internal.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "app-toolbar");
        // Each picker gets a setter for ValueChanged and a getter expression for ValueExpression.
        // Changing a date only updates the field and does not reload.
        AddDatePicker(builder, 11, _from, value => _from = value, () => _from);
        AddDatePicker(builder, 12, _to, value => _to = value, () => _to);

        builder.OpenComponent<SfDropDownList<Guid?, WarehouseDto>>(13);
        builder.AddComponentParameter(14, "DataSource", (IEnumerable<WarehouseDto>)_warehouses);
        builder.AddComponentParameter(15, "Width", "180px");
        builder.AddComponentParameter(16, "ShowClearButton", true);
        builder.AddComponentParameter(17, "Placeholder", (string)L["Inventory.Warehouse"]);
        builder.AddComponentParameter(18, "Value", _warehouseId);
        // Selecting a warehouse only stores the id; the table stays unchanged until Refresh is
        // clicked.
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _warehouseId = value));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<Guid?>>)(() => _warehouseId));
        // Maps WarehouseDto.Id to the selected value and Name to the displayed text.
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(0);
            fields.AddComponentParameter(1, "Value", "Id");
            fields.AddComponentParameter(2, "Text", "Name");
            fields.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SfCheckBox<bool>>(22);
        builder.AddComponentParameter(23, "Label", (string)L["Inventory.Internal.AllTypes"]);
        builder.AddComponentParameter(24, "Checked", _all);
        builder.AddComponentParameter(25, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _all = value));
        builder.AddComponentParameter(26, "CheckedExpression", (Expression<Func<bool>>)(() => _all));
        builder.CloseComponent();

        builder.OpenComponent<SfButton>(27);
        builder.AddComponentParameter(28, "CssClass", "e-primary");
        // This is the only control that reloads rows after initialization.
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(30, "ChildContent", Text(L["Common.Refresh"]));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(31, "table");
        builder.AddAttribute(32, "class", "app-lines");
        builder.OpenElement(33, "thead");
        builder.OpenElement(34, "tr");
        AddCell(builder, 35, "th", L["Inventory.Movement.Type"]);
        AddCell(builder, 36, "th", L["Inventory.Internal.Reason"]);
        AddCell(builder, 37, "th", L["Inventory.Internal.CostCenter"]);
        AddCell(builder, 38, "th", L["Inventory.Internal.Documents"], true);
        AddCell(builder, 39, "th", L["Common.Quantity"], true);
        AddCell(builder, 40, "th", L["Inventory.Movement.Value"], true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "tbody");
        foreach (var row in _rows)
        {
            builder.OpenElement(42, "tr");
            // Shows the localized name of the movement type.
            AddCell(builder, 43, "td", L.Enum<StockMovementType>(row.Type));
            // Falls back from the reason name to the reason code, then to a dash when both are
            // null.
            AddCell(builder, 44, "td", row.ReasonName ?? row.ReasonCode ?? "–");
            AddCell(builder, 45, "td", row.CostCenterName ?? "–");
            AddCell(builder, 46, "td", row.Documents.ToString(), true);
            AddCell(builder, 47, "td", row.Quantity.ToString("N2"), true);
            AddCell(builder, 48, "td", row.Value.ToString("N2"), true);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The footer appears only when there are rows. Its label cell spans the first three
        // columns, matching type, reason and cost center.
        if (_rows.Count > 0)
        {
            builder.OpenElement(49, "tfoot");
            builder.OpenElement(50, "tr");
            builder.OpenElement(51, "th");
            builder.AddAttribute(52, "colspan", "3");
            builder.AddContent(53, (string)L["Inventory.Internal.Total"]);
            builder.CloseElement();
            // Adds up the document counts across rows, for example 2 and 3 give 5.
            AddCell(builder, 54, "th", _rows.Sum(r => r.Documents).ToString(), true);
            // The quantity column is left blank in the footer; only documents and value get
            // totals.
            builder.AddMarkupContent(55, "<th></th>");
            AddCell(builder, 56, "th", _rows.Sum(r => r.Value).ToString("N2"), true);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(57, "p");
        builder.AddAttribute(58, "class", "app-message");
        builder.AddContent(59, (string)L["Inventory.Internal.ValueHint"]);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a plain string as a RenderFragment so it can be passed as ChildContent.
    /// </summary>
    private static RenderFragment Text(string text) => content => content.AddContent(0, text);

    /// <summary>
    /// The region makes the inner sequence numbers 0 to 4 local. That lets the two calls, at 11 and
    /// 12, reuse them without conflict.
    /// </summary>
    private void AddDatePicker(RenderTreeBuilder builder, int sequence, DateOnly value, Action<DateOnly> setValue, Expression<Func<DateOnly>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDatePicker<DateOnly>>(0);
        builder.AddComponentParameter(1, "Width", "150px");
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Cells flagged as numbers get the app-number class. The region keeps sequences 0 to 2 local
    /// to each call, the same way as in AddDatePicker.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string element, string? text, bool number = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, element);
        if (number)
        {
            builder.AddAttribute(1, "class", "app-number");
        }
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
