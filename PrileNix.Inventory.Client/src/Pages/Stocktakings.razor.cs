/*
 * Shows a list page of stocktaking sheets: on initialization it loads summaries from the inventory
 * API into a field that feeds a SimpleList grid, whose refresh callback reloads the same data. The
 * render tree is built by hand, and BuildColumns supplies the grid's columns, using templates for
 * links, localized enum text, status badges and formatted numbers. A ribbon action opens
 * StocktakingDialog through a reference captured during rendering. When the dialog reports a saved
 * sheet, its Guid drives navigation to that sheet's detail page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages
{
    // Plugins/Inventory/Client/Pages/Stocktakings.razor.cs
    [Authorize(Policy = "Permission:inventory.stock.view")]
    [Route("/inventory/stocktakings")]
    public class Stocktakings : PluginComponentBase
    {
        /// <summary>
        /// Starts empty, so the render before loading finishes shows an empty list; LoadAsync
        /// replaces the whole list rather than editing it.
        /// </summary>
        private List<StocktakingSummaryDto> _sheets = new();
        /// <summary>
        /// Stays unset until the first render runs the reference capture in BuildRenderTree, so it
        /// must not be used during construction.
        /// </summary>
        private StocktakingDialog _dialog = default!;
        /// <summary>
        /// Built once per component instance and passed to SimpleList on every render.
        /// </summary>
        private readonly IReadOnlyList<RibbonAction> _ribbon;

        /// <summary>
        /// Used only by the dialog's OnSaved callback to move to the saved sheet's page.
        /// </summary>
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        public Stocktakings()
        {
            // The lambda reads _dialog only when the action is invoked, which lets it be created
            // here before the dialog reference exists.
            _ribbon = new[]
            {
                RibbonAction.Create(
                    "inventory.stocktaking.new",
                    "Inventory.Stocktaking.New",
                    () => _dialog.OpenAsync(),
                    "inventory.stocktaking.manage",
                    "inventory.stocktaking")!
            };
        }

        /// <summary>
        /// Sequence numbers are fixed literals that let the renderer match frames between renders;
        /// BuildColumns uses 19 to 82, so this method resumes at 83 after the list.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title from the same localized key as the h1 below.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent",
                (RenderFragment)(title => title.AddContent(2, (string)L["Inventory.Stocktaking.Title"])));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "app-page-header");
            builder.OpenElement(6, "h1");
            builder.AddContent(7, (string)L["Inventory.Stocktaking.Title"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");

            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "app-message");
            builder.AddContent(11, (string)L["Inventory.Stocktaking.Hint"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n\n");

            // The list gets the data, a refresh hook, a search projection, the ribbon and the
            // column definitions as separate parameters.
            builder.OpenComponent<SimpleList<StocktakingSummaryDto>>(13);
            builder.AddComponentParameter(14, "Items", (IEnumerable<StocktakingSummaryDto>)_sheets);
            builder.AddComponentParameter(15, "OnRefresh", new Func<Task>(LoadAsync));
            // Search matches against one space-joined string, e.g. Number "ST-7", WarehouseCode
            // "W1", OpenedBy "kp" gives "ST-7 W1 kp".
            builder.AddComponentParameter(16, "SearchText",
                new Func<StocktakingSummaryDto, string>(t => t.Number + " " + t.WarehouseCode + " " + t.OpenedBy));
            builder.AddComponentParameter(17, "RibbonActions", _ribbon);
            // Passed as a method group, so the columns are rebuilt each time the list renders this
            // fragment.
            builder.AddAttribute(18, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
            builder.AddMarkupContent(83, "\n\n");

            builder.OpenComponent<StocktakingDialog>(84);
            // The relative path resolves against the app's base URI, e.g. an id of all-zero hex
            // becomes inventory/stocktakings/00000000-0000-0000-0000-000000000000.
            builder.AddComponentParameter(85, "OnSaved",
                EventCallback.Factory.Create<Guid>(this, id => Navigation.NavigateTo($"inventory/stocktakings/{id}")));
            // Stores the rendered dialog instance so the ribbon action above can call OpenAsync on
            // it.
            builder.AddComponentReferenceCapture(86, value => _dialog = (StocktakingDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each GridColumn binds Field to a StocktakingSummaryDto property by name; columns with a
        /// Template control their own cell markup, the rest show the raw value.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<GridColumn>(19);
            columns.AddComponentParameter(20, "Field", "Number");
            columns.AddComponentParameter(21, "HeaderText", (string)L["Common.Number"]);
            columns.AddComponentParameter(22, "MinWidth", "200");
            // The grid hands each row in as object, so every template casts it back to the DTO
            // before reading fields.
            columns.AddAttribute(23, "Template", (RenderFragment<object>)(context => cell =>
            {
                var sheet = (StocktakingSummaryDto)context;
                cell.OpenElement(24, "a");
                cell.AddAttribute(25, "href", $"inventory/stocktakings/{sheet.Id}");
                cell.AddContent(26, sheet.Number);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(28);
            columns.AddComponentParameter(29, "Field", "WarehouseCode");
            columns.AddComponentParameter(30, "HeaderText", (string)L["Inventory.Warehouse"]);
            columns.AddComponentParameter(31, "Width", "130");
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(33);
            columns.AddComponentParameter(34, "Field", "Kind");
            columns.AddComponentParameter(35, "HeaderText", (string)L["Inventory.Stocktaking.Kind"]);
            columns.AddComponentParameter(36, "Width", "150");
            // Shows the localized text for the Kind value instead of the enum name.
            columns.AddAttribute(37, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(38, L.Enum<StocktakingKind>(((StocktakingSummaryDto)context).Kind))));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(40);
            columns.AddComponentParameter(41, "Field", "Status");
            columns.AddComponentParameter(42, "HeaderText", (string)L["Common.Status"]);
            columns.AddComponentParameter(43, "Width", "140");
            columns.AddAttribute(44, "Template", (RenderFragment<object>)(context => cell =>
            {
                var sheet = (StocktakingSummaryDto)context;
                cell.OpenElement(45, "span");
                // Combines the base badge class with the one from Badge; for Cancelled this leaves
                // "app-badge " with only the base style.
                cell.AddAttribute(46, "class", "app-badge " + Badge(sheet.Status));
                cell.AddContent(47, L.Enum<StocktakingStatus>(sheet.Status));
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(49);
            columns.AddComponentParameter(50, "Field", "OpenedAt");
            columns.AddComponentParameter(51, "HeaderText", (string)L["Inventory.Stocktaking.OpenedAt"]);
            columns.AddComponentParameter(52, "Width", "220");
            columns.AddAttribute(53, "Template", (RenderFragment<object>)(context => cell =>
            {
                var sheet = (StocktakingSummaryDto)context;
                // Converts to the browser's local time and formats with the culture's short date
                // and time pattern "g", then appends who opened the sheet in muted text.
                cell.AddContent(54, sheet.OpenedAt.ToLocalTime().ToString("g"));
                cell.AddContent(55, " ");
                cell.OpenElement(56, "span");
                cell.AddAttribute(57, "class", "app-message");
                cell.AddContent(58, sheet.OpenedBy);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(60);
            columns.AddComponentParameter(61, "Field", "Counted");
            columns.AddComponentParameter(62, "HeaderText", (string)L["Inventory.Stocktaking.Progress"]);
            columns.AddComponentParameter(63, "Width", "120");
            columns.AddComponentParameter(64, "TextAlign", TextAlign.Center);
            columns.AddAttribute(65, "Template", (RenderFragment<object>)(context => cell =>
            {
                var sheet = (StocktakingSummaryDto)context;
                // Casting to object picks the general AddContent overload; a sheet with 12 counted
                // of 40 lines shows "12 / 40".
                cell.AddContent(66, (object)sheet.Counted);
                cell.AddContent(67, " / ");
                cell.AddContent(68, (object)sheet.Lines);
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(70);
            columns.AddComponentParameter(71, "Field", "Differences");
            columns.AddComponentParameter(72, "HeaderText", (string)L["Inventory.Stocktaking.Differences"]);
            columns.AddComponentParameter(73, "Width", "120");
            columns.AddComponentParameter(74, "TextAlign", TextAlign.Center);
            // No template, so the grid renders the Differences value as is.
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(76);
            columns.AddComponentParameter(77, "Field", "DifferenceValue");
            columns.AddComponentParameter(78, "HeaderText", (string)L["Inventory.Movement.Value"]);
            columns.AddComponentParameter(79, "Width", "130");
            columns.AddComponentParameter(80, "TextAlign", TextAlign.Center);
            columns.AddAttribute(81, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(82, ((StocktakingSummaryDto)context).DifferenceValue.ToString("N2"))));
            columns.CloseComponent();
        }

        /// <summary>
        /// Loading happens once here; later reloads come only through the list's OnRefresh
        /// callback.
        /// </summary>
        protected override async Task OnInitializedAsync() => await LoadAsync();

        /// <summary>
        /// Runs inside TryAsync, and the fetched list replaces _sheets in a single assignment.
        /// </summary>
        private Task LoadAsync() => TryAsync(async () =>
            _sheets = await Api.GetAsync<List<StocktakingSummaryDto>>("api/inventory/stocktakings"));

        /// <summary>
        /// Approved maps to success and Cancelled to no extra class. Every other status, including
        /// any added later, gets the warning style.
        /// </summary>
        private static string Badge(StocktakingStatus status)
            => status == StocktakingStatus.Approved ? "app-badge-success"
                : status == StocktakingStatus.Cancelled ? "" : "app-badge-warning";
    }
}
