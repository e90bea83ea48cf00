/*
 * Renders a dashboard layout as a 12-column Syncfusion SfDashboardLayout, with one panel per
 * layout item placed by its stored row, column and size. Each panel shows one of three things: a
 * shortcut tile, a message that the widget is unavailable, or the widget's registered component
 * inside an error boundary. Editable turns on dragging, resizing and the header's configure and
 * delete buttons, which report the item id to the parent. Dragging and resizing change only the
 * Syncfusion component, so SyncPositionsAsync reads them back into Layout.Items. That sync has to
 * run before Rebuild or before the layout is stored, or moved panels return to their old places.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Layouts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Dashboard;

namespace PrileNix.Client.Layout;

public class DashboardGrid : ComponentBase
{
    [Parameter, EditorRequired]
    public DashboardLayout Layout { get; set; } = new();

    [Parameter, EditorRequired]
    public IReadOnlyList<DashboardWidgetDto> Widgets { get; set; } = [];

    [Inject]
    private IEnumerable<DashboardWidgetComponentDefinition> Components { get; set; } = [];

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Parameter]
    public int RefreshVersion { get; set; }

    [Parameter]
    public bool Editable { get; set; }

    [Parameter]
    public string? SelectedId { get; set; }

    [Parameter]
    public EventCallback<string> OnConfigure { get; set; }

    [Parameter]
    public EventCallback<string> OnRemove { get; set; }

    /// <summary>
    /// Horizontal and vertical spacing between cells, in pixels.
    /// </summary>
    private readonly double[] _spacing = [12, 12];
    private SfDashboardLayout? _grid;
    /// <summary>
    /// Key for the SfDashboardLayout; Rebuild bumps it to force a new instance.
    /// </summary>
    private int _generation;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-dashboard");
        builder.OpenComponent<SfDashboardLayout>(2);
        builder.AddComponentParameter(3, "Columns", 12);
        // An aspect ratio of 1 makes each cell square.
        builder.AddComponentParameter(4, "CellAspectRatio", 1d);
        builder.AddComponentParameter(5, "CellSpacing", _spacing);
        builder.AddComponentParameter(6, "AllowDragging", Editable);
        builder.AddComponentParameter(7, "AllowResizing", Editable);
        builder.AddComponentParameter(8, "AllowFloating", true);
        builder.AddComponentParameter(9, "MediaQuery", "max-width: 760px");
        // In edit mode panels can be dragged only by their title span; null removes the
        // restriction, while dragging itself is off.
        builder.AddComponentParameter(10, "DraggableHandle", Editable ? ".app-panel-title" : null);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<DashboardLayoutPanels>(12);
            layout.AddAttribute(13, "ChildContent", (RenderFragment)(panels =>
            {
                // Outside edit mode panels render in reading order. For example, items at (row 0,
                // col 6), (0, 0) and (1, 0) come out as (0, 0), (0, 6), (1, 0). In edit mode the
                // stored list order is kept.
                var items = Editable
                    ? Layout.Items
                    : Layout.Items.OrderBy(i => i.Row).ThenBy(i => i.Column).ToList();
                foreach (var item in items)
                {
                    // The widget can be missing. Minimum sizes then fall back to 1 and the title
                    // to the raw widget key.
                    var widget = Widgets.FirstOrDefault(w => w.Key == item.Widget);
                    // A missing component definition shows the unavailable message, unless the
                    // widget is a shortcut.
                    var component = Components.FirstOrDefault(c => c.Key == item.Widget);
                    var shortcut = widget?.Shortcut;
                    panels.OpenComponent<DashboardLayoutPanel>(14);
                    panels.AddComponentParameter(15, "Id", item.Id);
                    panels.AddComponentParameter(16, "Row", item.Row);
                    panels.AddComponentParameter(17, "Column", item.Column);
                    panels.AddComponentParameter(18, "SizeX", item.Width);
                    panels.AddComponentParameter(19, "SizeY", item.Height);
                    panels.AddComponentParameter(20, "MinSizeX", widget?.MinWidth ?? 1);
                    panels.AddComponentParameter(21, "MinSizeY", widget?.MinHeight ?? 1);
                    // A plain widget gets app-panel. A shortcut adds app-panel-shortcut, and
                    // outside edit mode also app-panel-bare.
                    panels.AddComponentParameter(22, "CssClass", shortcut is null
                        ? "app-panel"
                        : Editable ? "app-panel app-panel-shortcut" : "app-panel app-panel-shortcut app-panel-bare");
                    // A shortcut outside edit mode has no header, so only the tile shows; every
                    // other panel gets the header.
                    panels.AddComponentParameter(23, "HeaderTemplate", shortcut is not null && !Editable ? null : Header(item, widget));
                    panels.AddAttribute(24, "ContentTemplate", (RenderFragment)(content =>
                    {
                        content.OpenElement(25, "div");
                        content.AddAttribute(26, "class", "app-panel-content");
                        if (shortcut is not null)
                        {
                            content.OpenComponent<DashboardShortcutTile>(27);
                            content.AddComponentParameter(28, "Shortcut", shortcut);
                            content.AddComponentParameter(29, "Title", Title(item, widget));
                            content.AddComponentParameter(30, "Color", item.Parameters.GetValueOrDefault("color"));
                            content.AddComponentParameter(31, "After", item.Parameters.GetValueOrDefault("after"));
                            // The tile is active only outside edit mode, while clicks are not
                            // needed for editing.
                            content.AddComponentParameter(32, "Active", !Editable);
                            content.CloseComponent();
                        }
                        else if (component is null)
                        {
                            content.OpenElement(33, "p");
                            content.AddAttribute(34, "class", "app-message");
                            content.AddContent(35, L["Dashboard.WidgetUnavailable"].Value);
                            content.CloseElement();
                        }
                        else
                        {
                            // A widget that throws while rendering shows the error text in its own
                            // panel instead of taking down the whole dashboard.
                            content.OpenComponent<ErrorBoundary>(36);
                            content.AddAttribute(37, "ChildContent", (RenderFragment)(inner =>
                            {
                                inner.OpenComponent<DynamicComponent>(38);
                                inner.AddComponentParameter(39, "Type", component.ComponentType);
                                inner.AddComponentParameter(40, "Parameters", Parameters(item));
                                inner.CloseComponent();
                            }));
                            // The exception is ignored; only the localized error text is shown.
                            content.AddAttribute(41, "ErrorContent", (RenderFragment<Exception>)(_ => error =>
                            {
                                error.OpenElement(42, "p");
                                error.AddAttribute(43, "class", "app-error");
                                error.AddContent(44, L["Dashboard.WidgetError"].Value);
                                error.CloseElement();
                            }));
                            content.CloseComponent();
                        }

                        content.CloseElement();
                    }));
                    // Keying by item id keeps each panel tied to its item when the order changes.
                    panels.SetKey(item.Id);
                    panels.CloseComponent();
                }
            }));
            layout.CloseComponent();
        }));
        // A new key makes Blazor recreate the whole Syncfusion layout from Layout.Items.
        builder.SetKey(_generation);
        builder.AddComponentReferenceCapture(45, value => _grid = (SfDashboardLayout)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Recreates the grid from the model and discards any client-side positions that
    /// SyncPositionsAsync has not read back.
    /// </summary>
    public void Rebuild()
    {
        _generation++;
        StateHasChanged();
    }

    /// <summary>
    /// Copies each panel's row, column and size from the Syncfusion grid into the matching
    /// Layout.Items entry. Serialized panels with no matching id are skipped, and nothing happens
    /// before the grid has rendered.
    /// </summary>
    public async Task SyncPositionsAsync()
    {
        if (_grid is null)
        {
            return;
        }

        var items = await _grid.Serialize();
        foreach (var item in items)
        {
            if (Layout.Items.FirstOrDefault(i => i.Id == item.Id) is { } source)
            {
                source.Row = item.Row;
                source.Column = item.Column;
                source.Width = item.SizeX;
                source.Height = item.SizeY;
            }
        }
    }

    private RenderFragment Header(DashboardItem item, DashboardWidgetDto? widget) => builder =>
    {
        builder.AddMarkupContent(0, "\r\n        ");
        builder.OpenElement(1, "div");
        // Highlights the header of the panel whose id matches SelectedId.
        builder.AddAttribute(2, "class", item.Id == SelectedId
            ? "app-panel-header app-panel-header-selected"
            : "app-panel-header");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "app-panel-title");
        builder.AddAttribute(5, "title", Editable ? L["Dashboard.DragHint"].Value : null);
        builder.AddContent(6, Title(item, widget));
        builder.CloseElement();
        if (Editable)
        {
            builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(7);
            builder.AddComponentParameter(8, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(9, "IconCss", "e-icons e-settings");
            builder.AddComponentParameter(10, "title", L["Dashboard.Configure"]);
            // Both buttons pass the panel's item id to the parent's callback.
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnConfigure.InvokeAsync(item.Id)));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\r\n                ");
            builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(13);
            builder.AddComponentParameter(14, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(15, "IconCss", "e-icons e-close");
            builder.AddComponentParameter(16, "title", L["Common.Delete"]);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(item.Id)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n    ");
    };

    /// <summary>
    /// Uses the item's own title when it has one, then the localized title of the widget, and
    /// lastly the raw widget key when the widget is unknown.
    /// </summary>
    private string Title(DashboardItem item, DashboardWidgetDto? widget)
    {
        if (!string.IsNullOrWhiteSpace(item.Title))
        {
            return item.Title;
        }

        return widget is null ? item.Widget : L[widget.TitleKey];
    }

    /// <summary>
    /// Built anew for each render. Widgets get their item's settings and RefreshVersion, so a
    /// parent that bumps RefreshVersion hands every widget a changed parameter.
    /// </summary>
    private Dictionary<string, object> Parameters(DashboardItem item) => new()
    {
        ["Settings"] = item.Parameters,
        ["RefreshVersion"] = RefreshVersion
    };
}
