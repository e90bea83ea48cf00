/*
 * Razor page that lists stock movements in a configurable grid, with a warehouse filter on the
 * toolbar, a dialog for creating and editing movements, and per-row actions for printing, posting,
 * opening internal documents, editing and deleting. OnInitialized builds the ribbon.
 * OnInitializedAsync reads three permissions and builds the row actions. Each render passes the
 * current action, ribbon and filter fields to the grid, so replacing a field and rerendering
 * updates the grid. After a post, a delete or a dialog save, the page refreshes the grid through
 * its captured reference.
 */
namespace PrileNix.Inventory.Client.Pages;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Inventory.Contracts;

/// <summary>All stock movements with filters, posting and deleting of manual documents.</summary>
[Authorize(Policy = "Permission:inventory.movements.view")]
[Route("/inventory/movements")]
public class Movements : PluginComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IPrintService Print { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture during the first render and null before that, which is why
    /// RefreshAsync uses a null-conditional call.
    /// </summary>
    private ConfigurableGrid? _grid;
    /// <summary>
    /// Captured the same way as the grid; the ribbon and edit actions dereference it with !, so
    /// they rely on the page having rendered first.
    /// </summary>
    private MovementDialog? _dialog;

    private IReadOnlyList<RibbonAction> _ribbon = [];
    private IReadOnlyList<ListAction<ListRow>> _actions = [];

    /// <summary>
    /// Null means no fixed filter; otherwise an OR of two equality conditions on warehouse codes.
    /// </summary>
    private ListFilter? _filter;
    /// <summary>
    /// Permission flags read once at initialization and consulted by CanChange for every row.
    /// </summary>
    private bool _canPost;
    private bool _canEdit;
    private bool _canEditPosted;

    /// <summary>Global warehouse filter on the toolbar.</summary>
    private WarehouseDto? _warehouseFilter;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["Inventory.Movements"])));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, (string)L["Inventory.Movements"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ConfigurableGrid>(9);
        builder.AddComponentParameter(10, "ListKey", "inventory.movements");
        builder.AddComponentParameter(11, "Actions", _actions);
        builder.AddComponentParameter(12, "RibbonActions", _ribbon);
        builder.AddComponentParameter(13, "FixedFilter", _filter);
        builder.AddComponentParameter(14, "DetailTemplate", Detail);
        builder.AddAttribute(15, "Toolbar", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<WarehouseFilter>(16);
            toolbar.AddComponentParameter(17, "Value", _warehouseFilter);
            // The callback is created with this page as receiver, so the page rerenders after the
            // handler runs and hands the rebuilt _filter to the grid.
            toolbar.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<WarehouseDto>(this, OnWarehouseFilterChangedAsync));
            toolbar.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(19, grid => _grid = (ConfigurableGrid)grid);
        builder.CloseComponent();

        builder.OpenComponent<MovementDialog>(21);
        // The saved movement's id is ignored; the whole grid is simply reloaded.
        builder.AddComponentParameter(22, "OnSaved", EventCallback.Factory.Create<Guid>(this, _ => RefreshAsync()));
        builder.AddComponentReferenceCapture(23, dialog => _dialog = (MovementDialog)dialog);
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Built synchronously so the ribbon exists on the first render; the post permission
        // travels with the action as metadata rather than being checked here.
        _ribbon =
        [
            RibbonAction.Create(
                "inventory.movement.new",
                "Inventory.Movement.New",
                () => _dialog!.OpenAsync(),
                permission: "inventory.movements.post"),
        ];
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The three lookups run one after another; _actions stays empty, and the grid shows no row
        // actions, until all have finished.
        _canPost = await HasPermissionAsync("inventory.movements.post");
        _canEdit = await HasPermissionAsync("inventory.movements.edit");
        _canEditPosted = await HasPermissionAsync("inventory.movements.edit-posted");

        // The cast gives the collection expression a target type; AllowedAsync is handed
        // HasPermissionAsync as the check applied to each action's Permission.
        _actions = await ((IEnumerable<ListAction<ListRow>>)
        [
            new ListAction<ListRow>
            {
                Key = "inventory.movement.print",
                LabelKey = "Print.Print",
                Icon = "e-icons e-print",
                Placement = ListActionPlacement.Inline,
                Order = 10,
                Run = row => Print.ShowAsync("inventory.movement", row.Id, Number(row)),
            },
            new ListAction<ListRow>
            {
                Key = "inventory.movement.post",
                LabelKey = "Inventory.Movement.Post",
                Icon = "e-icons e-check",
                Color = ActionColor.Success,
                Placement = ListActionPlacement.Inline,
                Permission = "inventory.movements.post",
                Order = 20,
                When = row => Status(row) == StockMovementStatus.Draft && !IsInternal(row),
                Run = PostAsync,
            },
            new ListAction<ListRow>
            {
                Key = "inventory.movement.open-internal",
                LabelKey = "Inventory.Internal.Open",
                Icon = "e-icons e-edit",
                Order = 25,
                When = IsInternal,
                Run = row =>
                {
                    // Internal documents open on their own page instead of in the movement dialog.
                    Navigation.NavigateTo($"inventory/internal/{row.Id}");
                    return Task.CompletedTask;
                },
            },
            new ListAction<ListRow>
            {
                Key = "inventory.movement.edit",
                LabelKey = "Common.Edit",
                Icon = "e-icons e-edit",
                Permission = "inventory.movements.edit",
                Order = 30,
                When = CanChange,
                Run = EditAsync,
            },
            new ListAction<ListRow>
            {
                Key = "inventory.movement.delete",
                LabelKey = "Common.Delete",
                Icon = "e-icons e-trash",
                Color = ActionColor.Danger,
                Permission = "inventory.movements.edit",
                Order = 40,
                When = CanChange,
                Run = DeleteAsync,
            },
        ]).AllowedAsync(HasPermissionAsync);
    }

    /// <summary>
    /// Synchronous handler; a null warehouse clears the filter. For warehouse code W1, rows match
    /// when SourceWarehouse.Code or TargetWarehouse.Code equals W1.
    /// </summary>
    private void OnWarehouseFilterChangedAsync(WarehouseDto? warehouse)
    {
        _warehouseFilter = warehouse;
        _filter = warehouse is null
            ? null
            : new ListFilter
            {
                Logic = "or",
                Children =
                [
                    new ListFilter { Path = "SourceWarehouse.Code", Operator = "equal", Value = warehouse.Code },
                    new ListFilter { Path = "TargetWarehouse.Code", Operator = "equal", Value = warehouse.Code },
                ],
            };
    }

    /// <summary>
    /// A missing or unreadable Type yields null, which fails the pattern, so such rows count as not
    /// internal.
    /// </summary>
    private static bool IsInternal(ListRow row) => row.Enum<StockMovementType>("Type") is { } d && InternalStockDocuments.IsInternal(d);

    /// <summary>
    /// Only a non-internal row whose IsManual is the boolean true and whose HasCorrections is not
    /// true can change. For example, a posted manual row where the user has edit but not
    /// edit-posted gives false.
    /// </summary>
    private bool CanChange(ListRow row) =>
        !IsInternal(row) && row["IsManual"] is bool isManual && isManual
        && row["HasCorrections"] is not true
        && _canEdit && (Status(row) == StockMovementStatus.Draft || _canEditPosted);

    /// <summary>
    /// Reloads the full movement instead of using grid columns; if loading fails, the dialog is not
    /// opened.
    /// </summary>
    private async Task EditAsync(ListRow row)
    {
        var movement = await LoadAsync(row.Id);

        if (movement is not null)
        {
            await _dialog!.OpenAsync(movement);
        }
    }

    private async Task DeleteAsync(ListRow row)
    {
        // The && short-circuits, so cancelling the browser confirm skips the API call; deleted is
        // true only when the user confirmed and the call succeeded.
        bool deleted = await JS.InvokeAsync<bool>("confirm", L["Inventory.Movement.DeleteConfirm", Number(row)].Value) &&
                       await TryAsync(() => Api.DeleteAsync($"api/inventory/movements/{row.Id}"), "Common.Deleted");

        if (deleted)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The lambda assigns the captured local; if TryAsync catches a failure, it stays null.
    /// </summary>
    private async Task<StockMovementDto?> LoadAsync(Guid id)
    {
        StockMovementDto? movement = null;
        await TryAsync(async () => movement = await Api.GetAsync<StockMovementDto>($"api/inventory/movements/{id}"));

        return movement;
    }

    private async Task PostAsync(ListRow row)
    {
        // The grid reloads only when the post succeeded.
        if (await TryAsync(() => Api.PostAsync($"api/inventory/movements/{row.Id}/post"), "Inventory.Movement.Posted"))
        {
            await RefreshAsync();
        }
    }

    /// <summary>Detail panel for a movement row.</summary>
    private RenderFragment<ListRow> Detail => row => __builder => { __builder.OpenComponent<MovementDetail>(24); __builder.AddComponentParameter(25, "MovementId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Guid>( row.Id)); __builder.CloseComponent(); };

    /// <summary>
    /// Before the grid is captured this returns a completed task, so callers can always await it.
    /// </summary>
    private Task RefreshAsync() => _grid?.RefreshAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Falls back to an empty string so the confirm text and print call get a non-null number.
    /// </summary>
    private static string Number(ListRow row) => row.Text("Number") ?? string.Empty;

    /// <summary>
    /// A missing status is null, which never equals Draft, so such rows are never treated as
    /// drafts.
    /// </summary>
    private static StockMovementStatus? Status(ListRow row) => row.Enum<StockMovementStatus>("Status");
}
