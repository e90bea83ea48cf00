/*
 * Shows the customer list page, with a title, a header holding an extension slot, a configurable
 * grid and an edit dialog. A row's card either opens the customer page or loads the customer into
 * the dialog, depending on the manage permission and the user's open mode. The grid and dialog are
 * reached through references captured at render time. This means the ribbon action, the row action
 * and the save callback rely on the first render having happened. Saving a new customer navigates
 * to it, while saving an existing one refreshes the grid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/customers")]
public class Customers : PluginComponentBase
{
    [Inject] private IUiState UiState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    private bool _canManage;
    private ConfigurableGrid _grid = default!;
    private CustomerEditDialog _dialog = default!;
    private IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();

    /// <summary>
    /// Built once in the constructor, so the grid gets the same list instance on every render.
    /// </summary>
    private readonly IReadOnlyList<ListAction<ListRow>> _actions;

    public Customers()
    {
        _actions =
        [
            new ListAction<ListRow>
            {
                Key = "sales.customer.card",
                LabelKey = "Sales.Card.Open",
                Icon = "e-icons e-open-link",
                Placement = ListActionPlacement.Inline,
                Order = 10,
                Run = row => OpenCardAsync(row.Id),
            },
        ];
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["Sales.Customers"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-page-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, (string)L["Sales.Customers"]);
        builder.CloseElement();
        builder.OpenComponent<ExtensionSlot>(7);
        builder.AddComponentParameter(8, "Name", "sales.customers.tools");
        builder.AddComponentParameter(9, "Parameters", (IDictionary<string, object>)new Dictionary<string, object>
        {
            // Lets a tool placed in the slot go straight to a chosen customer's page, without the
            // open-mode check that OpenCardAsync applies.
            ["OnCustomerChosen"] = EventCallback.Factory.Create<Guid>(this, id => Navigation.NavigateTo($"sales/customers/{id}")),
        });
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<ConfigurableGrid>(10);
        builder.AddComponentParameter(11, "ListKey", "sales.customers");
        builder.AddComponentParameter(12, "Actions", _actions);
        builder.AddComponentParameter(13, "RibbonActions", _ribbon);
        // Sets _grid once the grid has rendered, and OnSavedAsync calls RefreshAsync through it.
        builder.AddComponentReferenceCapture(14, grid => _grid = (ConfigurableGrid)grid);
        builder.CloseComponent();

        builder.OpenComponent<CustomerEditDialog>(15);
        builder.AddComponentParameter(16, "OnSaved", EventCallback.Factory.Create<(Guid Id, string Name, bool Created)>(this, OnSavedAsync));
        builder.AddComponentReferenceCapture(17, dialog => _dialog = (CustomerEditDialog)dialog);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ribbon = new[]
        {
            RibbonAction.Create("sales.customer.new", "Sales.Customer.New", () => _dialog.Open(null), "sales.customers.manage"),
        };
    }

    protected override async Task OnInitializedAsync()
    {
        // Until this completes, _canManage stays false, so a card opened early falls back to
        // navigation.
        _canManage = await HasPermissionAsync("sales.customers.manage");
    }

    private async Task OpenCardAsync(Guid id)
    {
        await UiState.EnsureLoadedAsync();
        // Users without manage rights always get the page, and the dialog is used only when the
        // stored open mode is something other than "page".
        if (!_canManage || UiState.OpenMode("sales.customer", "page") == "page")
        {
            Navigation.NavigateTo($"sales/customers/{id}");
            return;
        }

        CustomerDto? customer = null;
        // If TryAsync reports failure, no dialog opens and the user stays on the list.
        if (await TryAsync(async () => customer = await Api.GetAsync<CustomerDto>($"api/sales/customers/{id}")))
        {
            _dialog.Open(customer);
        }
    }

    private async Task OnSavedAsync((Guid Id, string Name, bool Created) saved)
    {
        // A created customer is shown on its own page, while an edited one stays in the list,
        // which is reloaded to show the change.
        if (saved.Created)
        {
            Navigation.NavigateTo($"sales/customers/{saved.Id}");
            return;
        }
        await _grid.RefreshAsync();
    }
}
