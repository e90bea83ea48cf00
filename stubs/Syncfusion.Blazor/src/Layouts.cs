// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Layouts): the dashboard layout as a CSS grid of
// panels placed by Row/Column/SizeX/SizeY; while dragging or resizing is allowed each panel offers
// move and size buttons, and Serialize() reports where the panels are.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Layouts;

/// <summary>A panel's place, as <see cref="SfDashboardLayout.Serialize"/> reports it.</summary>
public class PanelModel
{
    public string? Id { get; set; }
    public int Row { get; set; }
    public int Column { get; set; }
    public int SizeX { get; set; }
    public int SizeY { get; set; }
}

public class SfDashboardLayout : SfBase
{
    [Parameter] public int Columns { get; set; } = 1;
    [Parameter] public double CellAspectRatio { get; set; } = 1;
    [Parameter] public double[]? CellSpacing { get; set; }
    [Parameter] public bool AllowDragging { get; set; }
    [Parameter] public bool AllowResizing { get; set; }
    /// <summary>
    /// Accepted but never read in this stub, so panels stay where they are placed; in Syncfusion,
    /// floating moves panels up to fill empty rows above them.
    /// </summary>
    [Parameter] public bool AllowFloating { get; set; }
    [Parameter] public string? MediaQuery { get; set; }
    /// <summary>
    /// Ignored in this stub, which has no pointer dragging at all; in Syncfusion it is the selector
    /// of the part a panel is dragged by.
    /// </summary>
    [Parameter] public string? DraggableHandle { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal List<DashboardLayoutPanel> Panels { get; } = [];
    private readonly string _id = "e-dashboard-" + Guid.NewGuid().ToString("N")[..8];

    public Task<List<PanelModel>> Serialize() => Task.FromResult(Panels.Select(p => new PanelModel
    {
        Id = p.Id, Row = p.Place.Row, Column = p.Place.Column, SizeX = p.Place.SizeX, SizeY = p.Place.SizeY,
    }).ToList());

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var (x, y) = (CellSpacing is { Length: > 0 } s ? s[0] : 0, CellSpacing is { Length: > 1 } t ? t[1] : 0);
        string Px(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "px";
        b.OpenElement(0, "div");
        b.AddAttribute(1, "id", _id);
        b.AddAttribute(2, "class", Css("e-control e-dashboardlayout e-lib", CssClass));
        b.AddAttribute(3, "style", "container-type:inline-size");
        Splat(b, 4);
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "e-dashboard-grid");
        b.AddAttribute(7, "style", $"display:grid;grid-template-columns:repeat({Columns},minmax(0,1fr));gap:{Px(y)} {Px(x)};"
            + $"grid-auto-rows:calc((100cqw - {Px((Columns - 1) * x)}) / {Columns} / {CellAspectRatio.ToString(CultureInfo.InvariantCulture)})");
        b.OpenComponent<CascadingValue<SfDashboardLayout>>(8);
        b.AddComponentParameter(9, "Value", this);
        b.AddComponentParameter(10, "IsFixed", true);
        b.AddComponentParameter(11, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
        if (!string.IsNullOrWhiteSpace(MediaQuery))
        {
            // Narrow screens stack the panels in one column.
            b.OpenElement(12, "style");
            b.AddContent(13, $"@media ({MediaQuery}) {{ #{_id} .e-dashboard-grid {{ grid-template-columns:1fr !important; grid-auto-rows:auto !important }} "
                + $"#{_id} .e-panel {{ grid-column:auto !important; grid-row:auto !important; min-height:12rem }} }}");
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class DashboardLayoutPanels : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

public class DashboardLayoutPanel : SfBase, IDisposable
{
    [CascadingParameter] private SfDashboardLayout? Layout { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public int Row { get; set; }
    [Parameter] public int Column { get; set; }
    [Parameter] public int SizeX { get; set; } = 1;
    [Parameter] public int SizeY { get; set; } = 1;
    [Parameter] public int MinSizeX { get; set; } = 1;
    [Parameter] public int MinSizeY { get; set; } = 1;
    [Parameter] public RenderFragment? HeaderTemplate { get; set; }
    [Parameter] public RenderFragment? ContentTemplate { get; set; }

    /// <summary>Where the panel is now: the given place, moved or resized by the user since.</summary>
    internal PanelModel Place { get; private set; } = new();
    private (int, int, int, int)? _given;

    protected override void OnInitialized() => Layout?.Panels.Add(this);
    public void Dispose() => Layout?.Panels.Remove(this);

    protected override void OnParametersSet()
    {
        if (_given == (Row, Column, SizeX, SizeY)) return;
        _given = (Row, Column, SizeX, SizeY);
        Place = new PanelModel { Id = Id, Row = Row, Column = Column, SizeX = SizeX, SizeY = SizeY };
    }

    /// <summary>
    /// Panels move and resize here only through the tool buttons, one cell per click, and may end
    /// up overlapping one another; Syncfusion drags and resizes with the pointer and pushes
    /// colliding panels aside.
    /// </summary>
    private void Move(int rows, int columns, int width, int height)
    {
        var max = Layout?.Columns ?? 1;
        Place.SizeX = Math.Clamp(Place.SizeX + width, Math.Min(MinSizeX, max), max);
        Place.SizeY = Math.Max(MinSizeY, Place.SizeY + height);
        Place.Column = Math.Clamp(Place.Column + columns, 0, max - Place.SizeX);
        Place.Row = Math.Max(0, Place.Row + rows);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "id", Id);
        b.AddAttribute(2, "class", Css("e-panel", CssClass));
        b.AddAttribute(3, "style", $"grid-column:{Place.Column + 1} / span {Place.SizeX};grid-row:{Place.Row + 1} / span {Place.SizeY};position:relative;min-width:0");
        Splat(b, 4);
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "e-panel-container");
        if (HeaderTemplate is not null)
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "e-panel-header");
            b.AddContent(9, HeaderTemplate);
            b.CloseElement();
        }
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "e-panel-content");
        b.AddContent(12, ContentTemplate);
        b.CloseElement();
        b.CloseElement();
        var tools = new List<(string Glyph, string Title, int Rows, int Columns, int Width, int Height)>();
        if (Layout?.AllowDragging == true)
            tools.AddRange([("←", "Dashboard_Move", 0, -1, 0, 0), ("→", "Dashboard_Move", 0, 1, 0, 0), ("↑", "Dashboard_Move", -1, 0, 0, 0), ("↓", "Dashboard_Move", 1, 0, 0, 0)]);
        if (Layout?.AllowResizing == true)
            tools.AddRange([("⇤", "Dashboard_Resize", 0, 0, -1, 0), ("⇥", "Dashboard_Resize", 0, 0, 1, 0), ("⤒", "Dashboard_Resize", 0, 0, 0, -1), ("⤓", "Dashboard_Resize", 0, 0, 0, 1)]);
        if (tools.Count > 0)
        {
            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "e-panel-tools");
            foreach (var tool in tools)
            {
                b.OpenElement(15, "button");
                b.AddAttribute(16, "type", "button");
                b.AddAttribute(17, "class", "e-btn e-flat e-small");
                b.AddAttribute(18, "title", Caption(tool.Title));
                b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(tool.Rows, tool.Columns, tool.Width, tool.Height)));
                b.AddContent(20, tool.Glyph);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}
