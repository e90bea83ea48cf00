/*
 * Shows a stock page with a warehouse picker above two tabs: a configurable stock grid and a list
 * of reservations. Picking a warehouse changes two things. It sets a fixed filter on warehouse
 * code that is passed to the stock grid, and it narrows the reservations already held in memory.
 * Reservations are fetched when the page initializes and again whenever the list asks for a
 * refresh. Each fetch reapplies the current warehouse, so the visible list and the stock grid stay
 * scoped to the same warehouse.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Inventory.Contracts;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;

namespace PrileNix.Inventory.Client.Pages;

[Authorize(Policy = "Permission:inventory.stock.view")]
[Route("/inventory/stock")]
public class Stock : PluginComponentBase
{
    /// <summary>
    /// The full, unfiltered result of the last successful fetch; it is never narrowed in place.
    /// </summary>
    private List<ReservationDto> _reservations = [];
    /// <summary>
    /// What the reservations tab shows: either the same list instance as the full list when no
    /// warehouse is picked, or a new filtered copy.
    /// </summary>
    private List<ReservationDto> Reservations { get; set; } = [];
    private WarehouseDto? _warehouse;
    /// <summary>
    /// Null means the stock grid gets no fixed filter and shows every warehouse.
    /// </summary>
    private ListFilter? _filter;

    /// <summary>
    /// The render tree is built by hand. Each sequence number is a literal that must stay unique
    /// and in rising order, so the renderer can match frames between renders; keep that rule when
    /// inserting or moving elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["Inventory.Stock"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["Inventory.Stock"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "app-toolbar");
        builder.OpenComponent<WarehouseFilter>(11);
        builder.AddComponentParameter(12, "Value", _warehouse);
        // The callback's receiver is this component, so the component re-renders after the handler
        // runs, which pushes the new filter and reservations down to the tabs.
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<WarehouseDto>(this, OnWarehouseChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n");
        builder.OpenComponent<SfTab>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(tab =>
        {
            tab.OpenComponent<TabItems>(17);
            tab.AddAttribute(18, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<TabItem>(19);
                items.AddAttribute(20, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<TabHeader>(21);
                    header.AddComponentParameter(22, "Text", L["Inventory.Stock"].Value);
                    header.CloseComponent();
                }));
                items.AddAttribute(23, "ContentTemplate", (RenderFragment)(content =>
                {
                    content.OpenComponent<ConfigurableGrid>(24);
                    content.AddComponentParameter(25, "ListKey", "inventory.stock");
                    // Re-read on every render, so a warehouse change reaches the grid without any
                    // extra call.
                    content.AddComponentParameter(26, "FixedFilter", _filter);
                    content.CloseComponent();
                }));
                items.CloseComponent();
                items.AddMarkupContent(27, "\n        ");
                items.OpenComponent<TabItem>(28);
                items.AddAttribute(29, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<TabHeader>(30);
                    header.AddComponentParameter(31, "Text", L["Inventory.Reservations"].Value);
                    header.CloseComponent();
                }));
                items.AddAttribute(32, "ContentTemplate", (RenderFragment)(content =>
                {
                    content.OpenComponent<SimpleList<ReservationDto>>(33);
                    content.AddComponentParameter(34, "Items", (IEnumerable<ReservationDto>)Reservations);
                    // A refresh from the list runs the same fetch as startup, including reapplying
                    // the warehouse filter.
                    content.AddComponentParameter(35, "OnRefresh", (Func<Task>)LoadReservationsAsync);
                    // Search text joins the visible fields with spaces; a null field just
                    // contributes an empty piece.
                    content.AddComponentParameter(36, "SearchText", (Func<ReservationDto, string>)(r => r.WarehouseCode + " " + r.ProductCode + " " + r.ProductName + " " + r.ReferenceNumber));
                    content.AddAttribute(37, "Columns", (RenderFragment)(columns =>
                    {
                        columns.OpenComponent<GridColumn>(38);
                        columns.AddComponentParameter(39, "Field", "WarehouseCode");
                        columns.AddComponentParameter(40, "HeaderText", L["Inventory.Warehouse"].Value);
                        columns.AddComponentParameter(41, "Width", "130");
                        columns.CloseComponent();
                        columns.AddMarkupContent(42, "\n                        ");
                        columns.OpenComponent<GridColumn>(43);
                        columns.AddComponentParameter(44, "Field", "ProductCode");
                        columns.AddComponentParameter(45, "HeaderText", L["Common.Code"].Value);
                        columns.AddComponentParameter(46, "Width", "130");
                        columns.CloseComponent();
                        columns.AddMarkupContent(47, "\n                        ");
                        columns.OpenComponent<GridColumn>(48);
                        columns.AddComponentParameter(49, "Field", "ProductName");
                        columns.AddComponentParameter(50, "HeaderText", L["Common.Name"].Value);
                        columns.AddComponentParameter(51, "MinWidth", "200");
                        columns.CloseComponent();
                        columns.AddMarkupContent(52, "\n                        ");
                        columns.OpenComponent<GridColumn>(53);
                        columns.AddComponentParameter(54, "Field", "Quantity");
                        columns.AddComponentParameter(55, "HeaderText", L["Common.Quantity"].Value);
                        columns.AddComponentParameter(56, "Format", "N2");
                        columns.AddComponentParameter(57, "TextAlign", TextAlign.Center);
                        columns.AddComponentParameter(58, "Width", "120");
                        columns.CloseComponent();
                        columns.AddMarkupContent(59, "\n                        ");
                        columns.OpenComponent<GridColumn>(60);
                        columns.AddComponentParameter(61, "HeaderText", L["Inventory.Reservation.Reference"].Value);
                        columns.AddComponentParameter(62, "Width", "220");
                        columns.AddAttribute(63, "Template", (RenderFragment<object>)(context => cell =>
                        {
                            var reservation = (ReservationDto)context;
                            // The ?? operator binds more loosely than +, so the whole
                            // concatenation is the fallback used only when ReferenceNumber is
                            // null. The fallback shows the type, a dot and the first eight
                            // characters of ReferenceId's text. Substring throws if that text is
                            // shorter than eight characters.
                            cell.AddContent(64, reservation.ReferenceNumber ?? reservation.ReferenceType + " · " + reservation.ReferenceId.ToString().Substring(0, 8));
                        }));
                        columns.CloseComponent();
                        columns.AddMarkupContent(65, "\n                        ");
                        columns.OpenComponent<GridColumn>(66);
                        columns.AddComponentParameter(67, "HeaderText", L["Common.Date"].Value);
                        columns.AddComponentParameter(68, "Width", "160");
                        columns.AddAttribute(69, "Template", (RenderFragment<object>)(context => cell =>
                            cell.AddContent(70, ((ReservationDto)context).CreatedAt.ToLocalTime().ToString("g"))));
                        columns.CloseComponent();
                        columns.AddMarkupContent(71, "\n                        ");
                        columns.OpenComponent<GridColumn>(72);
                        columns.AddComponentParameter(73, "HeaderText", L["Inventory.Reservation.ExpiresAt"].Value);
                        columns.AddComponentParameter(74, "Width", "160");
                        columns.AddAttribute(75, "Template", (RenderFragment<object>)(context => cell =>
                        {
                            // A missing expiry shows the localized no-limit text. Otherwise one
                            // second is taken off before showing the date alone, so an expiry at
                            // local midnight on the 11th reads as the 10th, the last full day.
                            var expiresAt = ((ReservationDto)context).ExpiresAt;
                            cell.AddContent(76, expiresAt.HasValue
                                ? expiresAt.Value.ToLocalTime().AddSeconds(-1).ToString("d")
                                : L["Inventory.Reservation.NoLimit"].Value);
                        }));
                        columns.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                items.CloseComponent();
            }));
            tab.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// With no warehouse picked, the full list is shared by reference. With one picked, a new list
    /// holds only rows whose WarehouseId equals its Id. This must run after either _warehouse or
    /// _reservations changes.
    /// </summary>
    private void FilterReservations() =>
        Reservations = _warehouse is null ? _reservations : [.. _reservations.Where(r => r.WarehouseId == _warehouse.Id)];

    /// <summary>
    /// The parameter can arrive as null when the picker is cleared; both the filtering step and the
    /// filter object handle that case.
    /// </summary>
    private void OnWarehouseChanged(WarehouseDto warehouse)
    {
        // Assigned before filtering because FilterReservations reads this field.
        _warehouse = warehouse;
        FilterReservations();
        // Stock rows are filtered by warehouse code, while reservations are filtered by warehouse
        // id.
        _filter = warehouse is null ? null : new ListFilter { Path = "Warehouse.Code", Operator = "equal", Value = warehouse.Code };
    }

    /// <summary>
    /// The first fetch happens once, when the component initializes; later fetches come only from
    /// the list's refresh.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadReservationsAsync();

    /// <summary>
    /// If the request throws, the assignment never happens, so the previous full list and its
    /// filtered view stay as they were.
    /// </summary>
    private async Task LoadReservationsAsync() => await TryAsync(async () =>
    {
        _reservations = await Api.GetAsync<List<ReservationDto>>("api/inventory/reservations");
        // Reapplied after every fetch so a reload keeps the selected warehouse's narrowing.
        FilterReservations();
    });
}
