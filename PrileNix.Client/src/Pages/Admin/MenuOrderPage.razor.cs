/*
 * Loads the company's saved menu-group order from the admin API and passes it with the injected
 * group definitions to MenuOrder.Arrange, naming "administration" as the fixed group. The result
 * is shown as a numbered list. Up/down actions and drag moves reorder the in-memory _order list
 * and set _changed, and every change rebuilds _rows from it. Saving PUTs the current keys without
 * administration, then rearranges from them and notifies AuthService. Restoring the default saves
 * an empty list the same way.
 */
using PrileNix.Client.Services;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Menu;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;

namespace PrileNix.Client.Pages.Admin;

/// <summary>Seite, auf der ein Administrator die Reihenfolge der Menügruppen festlegt. Die Verwaltung
/// bleibt immer an letzter Stelle.</summary>
[Authorize(Policy = "Permission:core.company.manage")]
[Route("/admin/menu-order")]
public class MenuOrderPage : PluginComponentBase
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private IEnumerable<MenuGroupDefinition> Groups { get; set; } = default!;

    /// <summary>
    /// _order is the source of truth and _rows is derived from it. Each Row's Position is its index
    /// plus one, and Move and MoveTo use it to find the entry, so Rows must run after every
    /// reorder.
    /// </summary>
    private List<MenuGroupDefinition> _order = [];
    /// <summary>
    /// Enables the Save ribbon action. Moves set it and Arrange clears it.
    /// </summary>
    private bool _changed;

    private List<Row> _rows = [];

    private IReadOnlyList<ListAction<Row>> _actions = [];
    private IReadOnlyList<RibbonAction> _ribbon = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["MenuOrder.Title"])));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, (string)L["MenuOrder.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "app-message");
        builder.AddContent(11, (string)L["MenuOrder.Hint"]);
        builder.CloseElement();

        builder.OpenComponent<SimpleList<Row>>(13);
        builder.AddComponentParameter(14, "Items", _rows);
        builder.AddComponentParameter(15, "Actions", _actions);
        builder.AddComponentParameter(16, "RibbonActions", _ribbon);
        builder.AddComponentParameter(17, "AllowSorting", false);
        builder.AddComponentParameter(18, "PageSize", 200);
        // Gets the dragged row and its new zero-based index, which MoveTo clamps before applying.
        builder.AddComponentParameter(19, "RowMoved", EventCallback.Factory.Create<(Row, int)>(this, MoveTo));
        builder.AddComponentParameter(20, "Inactive", (Func<Row, bool>)(r => r.Fixed));
        builder.AddAttribute(21, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<GridColumn>(22);
            columns.AddComponentParameter(23, "HeaderText", "#");
            columns.AddComponentParameter(24, "Width", "70");
            columns.AddComponentParameter(25, "TextAlign", TextAlign.Center);
            columns.AddAttribute(26, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(27, ((Row)context).Position)));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(29);
            columns.AddComponentParameter(30, "HeaderText", (string)L["MenuOrder.Group"]);
            columns.AddAttribute(31, "Template", (RenderFragment<object>)(context => cell =>
            {
                var row = (Row)context;

                cell.AddContent(32, (string)L[row.Definition.TitleKey]);

                if (row.Fixed)
                {
                    cell.OpenElement(33, "small");
                    cell.AddAttribute(34, "class", "app-message");
                    cell.AddMarkupContent(35, " – ");
                    cell.AddContent(36, (string)L["MenuOrder.AlwaysLast"]);
                    cell.CloseElement();
                }
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();

        // Up is offered only to non-fixed rows after the first. Down is offered while Position is
        // below the number of non-administration groups. With five groups including
        // administration, row 4 gets no Down action because 4 < 4 is false.
        _actions =
        [
            SimpleListActions.Action<Row>
                ("menu-order.up", "MenuOrder.Up", "e-icons e-chevron-up", r => Move(r, -1),
                    when: r => !r.Fixed && r.Position > 1, order: 10),

            SimpleListActions.Action<Row>
                ("menu-order.down", "MenuOrder.Down", "e-icons e-chevron-down", r => Move(r, +1),
                    when: r => !r.Fixed && r.Position < _order.Count(g => g.Key != "administration"),
                    order: 20)
        ];

        // Save sends the keys in their current order with administration left out. Restore default
        // sends an empty list, so Arrange then gets no saved keys.
        _ribbon =
        [
            new()
            {
                Key = "menu-order.save",
                LabelKey = "Common.Save",
                Icon = "e-icons e-check",
                Group = "new",
                Color = ActionColor.Primary,
                Enabled = () => _changed,
                Run = () => SaveAsync(_order.Where(g => g.Key != "administration").Select(g => g.Key).ToList())
            },
            new()
            {
                Key = "menu-order.default",
                LabelKey = "MenuOrder.RestoreDefault",
                Icon = "e-icons e-undo",
                Group = "process",
                ConfirmKey = "MenuOrder.RestoreDefaultConfirm",
                Run = () => SaveAsync(Array.Empty<string>())
            }
        ];

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var saved = await Api.GetAsync<List<string>>("api/admin/company/menu-order");

        Arrange(saved);
    }

    private void Arrange(IReadOnlyList<string> saved)
    {
        // The arranged sequence is copied into a List so Move and MoveTo can change it in place.
        _order = MenuOrder.Arrange(Groups, g => g.Key, g => g.Order, saved, "administration").ToList();
        _changed = false;
        Rows();
    }

    private void Rows()
    {
        // Positions are 1-based, and only the administration row is marked Fixed.
        _rows = _order.Select((g, i) => new Row(g, i + 1, g.Key == "administration")).ToList();
    }

    /// <summary>Tauscht eine Zeile mit ihrer Nachbarin. Mit der Verwaltung wird nie getauscht.</summary>
    /// <param name="row">Die zu verschiebende Zeile.</param>
    /// <param name="by">-1 für nach oben, +1 für nach unten.</param>
    private Task Move(Row row, int by)
    {
        // Turns the 1-based position into an index. For a row at position 3 moving up, from is 2
        // and to is 1, and those two entries are swapped.
        var from = row.Position - 1;
        var to = from + by;

        // An out-of-range target or an administration neighbour makes the move a no-op.
        if (to < 0 || to >= _order.Count || _order[to].Key == "administration")
        {
            return Task.CompletedTask;
        }

        (_order[from], _order[to]) = (_order[to], _order[from]);

        _changed = true;
        Rows();
        // Re-renders so the list shows the rebuilt _rows.
        StateHasChanged();

        return Task.CompletedTask;
    }

    /// <summary>Übernimmt eine per Ziehen verschobene Zeile an ihre neue Stelle. Die Verwaltung bleibt
    /// an ihrem festen Platz.</summary>
    /// <param name="moved">Die verschobene Zeile und ihre neue, nullbasierte Position.</param>
    private void MoveTo((Row Row, int Position) moved)
    {
        var row = moved.Row;
        var from = row.Position - 1;

        // Keeps the target inside the non-administration block. With four movable groups plus
        // administration, a drop at index 4 is clamped to 3, so the dragged group still sits
        // before administration.
        var to = Math.Clamp(moved.Position, 0, _order.Count(g => g.Key != "administration") - 1);

        if (!row.Fixed && to != from)
        {
            // Remove then insert shifts the rows in between. Moving index 0 to 2 turns [A,B,C,D]
            // into [B,C,A,D].
            var moved1 = _order[from];
            _order.RemoveAt(from);
            _order.Insert(to, moved1);

            _changed = true;
            Rows();
        }
    }

    private async Task SaveAsync(IReadOnlyList<string> groups)
    {
        // Local state is replaced only when TryAsync reports success. "Common.Saved" is the
        // message key it is given.
        if (await TryAsync(() => Api.PutAsync("api/admin/company/menu-order", new SaveMenuOrderRequest(groups)), "Common.Saved"))
        {
            // Rebuilds from exactly the keys that were stored, which also resets _changed. After a
            // restore this is the empty list.
            Arrange(groups);

            // Passes the new order to AuthService.
            Auth.MenuOrderChanged(groups);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Row pairs a definition with its 1-based position and whether it is the fixed administration
    /// group.
    /// </summary>
    private sealed record Row(MenuGroupDefinition Definition, int Position, bool Fixed);
}
