/*
 * Lists catalog products in a grid that a category tree filters, with ribbon commands for a new
 * product and for setting or clearing the Annex15 flag on the checked rows, and row actions to
 * edit or copy. Every open goes through OpenAsync, which checks the user's remembered open mode
 * and either navigates to the product's own page or shows the editor in a dialog on this page.
 * Saving from the dialog closes it, reloads the categories and refreshes the grid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Catalog.Client.Components;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;

namespace PrileNix.Catalog.Client.Pages;

public partial class Products : PluginComponentBase
{
    /// <summary>
    /// Both SetAnnex15Async and SavedAsync call this, so they expect it to be set by the time they
    /// run.
    /// </summary>
    private ConfigurableGrid _grid = null!;
    private AppDialog? _dialog;
    private ProductEditor? _editor;

    private Guid? _editingId;
    private Guid? _copyFromId;
    private bool _dialogOpen;
    private int _opened;

    private IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();

    // The category picked in the tree: it filters the grid and is the default for a
    // new product.
    private Guid? _categoryId;
    private ListFilter? _filter;
    private List<CategoryDto> _categories = new();
    private readonly ListSelection _selection = new();

    // A copy is its own action: it opens a new product from the row rather than the
    // row itself.
    private readonly IReadOnlyList<ListAction<ListRow>> _actions;

    public Products()
    {
        // Edit passes the row's id as the product to open; copy passes no id and the row's id as
        // the source, which OpenAsync turns into a new product.
        _actions =
        [
            new()
            {
                Key = "catalog.product.edit", LabelKey = "Common.Edit", Icon = "e-icons e-edit",
                Placement = ListActionPlacement.Inline, Permission = "catalog.products.manage", Order = 10,
                Run = row => OpenAsync(id: row.Id)
            },
            new()
            {
                Key = "catalog.product.copy", LabelKey = "Catalog.Product.Copy", Icon = "e-icons e-copy",
                Permission = "catalog.products.manage", Order = 20,
                Run = row => OpenAsync(null, copyFrom: row.Id)
            },
        ];
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        _ribbon =
        [
            // OpenAsync reads the user's open mode, so this opens the dialog or the
            // page, whichever the user has chosen.
            RibbonAction.Create("catalog.product.new", "Catalog.Product.New",
                () => OpenAsync(null), "catalog.products.manage"),

            new()
            {
                Key = "catalog.product.annex15-set", LabelKey = "Catalog.Annex15.Set",
                Icon = "e-icons e-edit", Group = "record", Order = 50,
                InMenu = true,
                Permission = "catalog.products.manage",
                Enabled = () => _selection.Count > 0, DisabledHintKey = "Catalog.Annex15.SelectHint",
                Run = () => SetAnnex15Async(true)
            },
            new()
            {
                Key = "catalog.product.annex15-clear", LabelKey = "Catalog.Annex15.Clear",
                Icon = "e-icons e-edit", Group = "record", Order = 51,
                InMenu = true,
                Permission = "catalog.products.manage",
                Enabled = () => _selection.Count > 0, DisabledHintKey = "Catalog.Annex15.SelectHint",
                Run = () => SetAnnex15Async(false)
            },
        ];

        // The Annex15 commands' Enabled checks read _selection.Count, so a selection change
        // re-renders to update them; InvokeAsync runs that render on the component's dispatcher.
        _selection.Changed += () => InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The server returns how many products it changed, which goes into the message; the selection
    /// is cleared before the grid reloads.
    /// </summary>
    private Task SetAnnex15Async(bool value) => TryAsync(async () =>
    {
        var changed = await Api.PostAsync<int>("api/catalog/products/annex15",
            new SetProductsAnnex15Request { ProductIds = _selection.Ids.ToList(), Annex15 = value });

        Notifier.Success(L["Catalog.Annex15.Done", changed]);
        _selection.Clear();
        await _grid.RefreshAsync();
    });

    protected override Task OnInitializedAsync() => LoadCategoriesAsync();

    private Task LoadCategoriesAsync() => TryAsync(async () =>
        _categories = await Api.GetAsync<List<CategoryDto>>("api/catalog/categories"));

    private void SelectCategory(Guid? id)
    {
        _categoryId = id;
        // Clearing the category removes the filter, so the grid shows every product.
        _filter = id is { } value ? CatalogLists.InCategory(value) : null;
    }

    private async Task OpenAsync(Guid? id, Guid? copyFrom = null)
    {
        await UiState.EnsureLoadedAsync();

        // The user may prefer the form as a page of its own.
        if (UiState.OpenMode("catalog.product", "window") == "page")
        {
            // An existing id wins over a copy source, and a copy source over the picked category;
            // with no id, no copy source and category X, the address is
            // "catalog/products/new?category=X".
            Navigation.NavigateTo(id is { } existing ? $"catalog/products/{existing}/edit"
                : copyFrom is { } copy ? $"catalog/products/new?copyFrom={copy}"
                : _categoryId is { } category ? $"catalog/products/new?category={category}" : "catalog/products/new");
            return;
        }

        _editingId = id;
        // A copy source only applies to a new product; opening an existing one drops it.
        _copyFromId = id is null ? copyFrom : null;

        // New content every time, so it opens on its first tab rather than wherever
        // the previous product left off.
        _opened++;
        _dialogOpen = true;
        StateHasChanged();
    }

    /// <summary>
    /// Closes the dialog first, then reloads the category tree and the grid.
    /// </summary>
    private async Task SavedAsync(Guid id)
    {
        _dialogOpen = false;
        await LoadCategoriesAsync();
        await _grid.RefreshAsync();
    }
}
