/*
 * Modal form for starting a stocktaking. The parent calls OpenAsync, which loads warehouses,
 * categories and products through the API, resets the request model to a default warehouse and
 * shows the dialog. BuildRenderTree builds the dialog by hand with the render tree builder,
 * binding each Syncfusion input to a property of the shared _model through Value, ValueChanged and
 * ValueExpression. The category and product pickers appear only for a partial stocktaking.
 * SaveAsync posts _model and, on success, closes the dialog and passes the new id to OnSaved,
 * while _open and _saving drive what the renderer shows.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Inventory.Client;

public class StocktakingDialog : PluginComponentBase
{
    /// <summary>
    /// Option lists stay empty until OpenAsync fills them, so a render before the first open shows
    /// empty dropdowns and the no-usable-warehouse alert.
    /// </summary>
    private List<WarehouseDto> _warehouses = [];
    private List<CategoryOption> _categories = [];
    private List<ProductOption> _products = [];
    private List<SelectOption<StocktakingKind>> _kinds = [];

    /// <summary>
    /// Mirrors the dialog's Visible state; OpenAsync, Cancel, a successful save and the dialog's
    /// own VisibleChanged callback all write it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while a save request is in flight, which disables the Open button so a second click
    /// cannot post the same request twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Every input writes straight into this request object, and SaveAsync posts it as is;
    /// OpenAsync replaces it, so earlier input is dropped on each open.
    /// </summary>
    private OpenStocktakingRequest _model = new();

    /// <summary>Инвентаризация создана.</summary>
    [Parameter] public EventCallback<Guid> OnSaved { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "620px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog hides itself, for example through the close icon;
        // without it the next render would pass the stale true back and reopen it.
        builder.AddComponentParameter(5, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _open = value; }));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            // DialogTemplates takes separate Header and Content fragments, so the title and the
            // form body are supplied as two render fragments.
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header =>
            {
                header.AddContent(9, (string)L["Inventory.Stocktaking.New"]);
            }));
            dialog.AddAttribute(10, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "app-field");
                content.OpenElement(13, "label");
                content.AddAttribute(14, "class", "app-label");
                content.AddContent(15, (string)L["Inventory.Warehouse"]);
                content.AddContent(16, " *");
                content.CloseElement();
                content.OpenComponent<SfDropDownList<Guid, WarehouseDto>>(18);
                // Only usable warehouses are offered, so the list can be empty even when
                // warehouses were loaded.
                content.AddComponentParameter(19, "DataSource", _warehouses.Where(w => w.CanUse));
                content.AddComponentParameter(20, "Value", _model.WarehouseId);
                content.AddComponentParameter(21, "ValueChanged",
                    EventCallback.Factory.Create<Guid>(this, value => { _model.WarehouseId = value; }));
                // The expression names the bound field, as Blazor input binding expects alongside
                // Value and ValueChanged.
                content.AddComponentParameter(22, "ValueExpression", (Expression<Func<Guid>>)(() => _model.WarehouseId));
                content.AddAttribute(23, "ChildContent", (RenderFragment)(fields =>
                {
                    fields.OpenComponent<DropDownListFieldSettings>(24);
                    // Field settings map the dropdown to record properties by name, so renaming Id
                    // or Name on the item type would break the displayed text and selected value
                    // without a compile error.
                    fields.AddComponentParameter(25, "Value", "Id");
                    fields.AddComponentParameter(26, "Text", "Name");
                    fields.CloseComponent();
                }));
                content.CloseComponent();
                // Same CanUse filter as the data source; when nothing passes, this alert explains
                // the empty list, and OpenAsync will have left WarehouseId as Guid.Empty.
                if (!_warehouses.Any(w => w.CanUse))
                {
                    content.OpenElement(27, "div");
                    content.AddAttribute(28, "class", "app-error");
                    content.AddAttribute(29, "role", "alert");
                    content.AddContent(30, (string)L["Inventory.Warehouse.NoneUsable"]);
                    content.CloseElement();
                }
                content.CloseElement();

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "app-field");
                content.OpenElement(34, "label");
                content.AddAttribute(35, "class", "app-label");
                content.AddContent(36, (string)L["Inventory.Stocktaking.Kind"]);
                content.CloseElement();
                content.OpenComponent<SfDropDownList<StocktakingKind, SelectOption<StocktakingKind>>>(38);
                content.AddComponentParameter(39, "DataSource", (IEnumerable<SelectOption<StocktakingKind>>)_kinds);
                content.AddComponentParameter(40, "Value", _model.Kind);
                content.AddComponentParameter(41, "ValueChanged",
                    EventCallback.Factory.Create<StocktakingKind>(this, value => { _model.Kind = value; }));
                content.AddComponentParameter(42, "ValueExpression", (Expression<Func<StocktakingKind>>)(() => _model.Kind));
                content.AddAttribute(43, "ChildContent", (RenderFragment)(fields =>
                {
                    fields.OpenComponent<DropDownListFieldSettings>(44);
                    fields.AddComponentParameter(45, "Value", "Value");
                    fields.AddComponentParameter(46, "Text", "Text");
                    fields.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();

                // The pickers are rendered only for a partial stocktaking. Switching to another
                // kind hides them but does not reset CategoryIds or ProductIds, so earlier picks
                // stay in _model and are posted with it.
                if (_model.Kind == StocktakingKind.Partial)
                {
                    content.OpenElement(47, "div");
                    content.AddAttribute(48, "class", "app-field");
                    content.OpenElement(49, "label");
                    content.AddAttribute(50, "class", "app-label");
                    content.AddContent(51, (string)L["Inventory.Stocktaking.Categories"]);
                    content.CloseElement();
                    // Multi-select bound to a list of ids; Delimiter mode shows the chosen items
                    // as delimited text instead of chips, and filtering lets the user search long
                    // category lists.
                    content.OpenComponent<SfMultiSelect<List<Guid>, CategoryOption>>(53);
                    content.AddComponentParameter(54, "DataSource", (IEnumerable<CategoryOption>)_categories);
                    content.AddComponentParameter(55, "Mode", VisualMode.Delimiter);
                    content.AddComponentParameter(56, "AllowFiltering", true);
                    content.AddComponentParameter(57, "Value", _model.CategoryIds);
                    content.AddComponentParameter(58, "ValueChanged",
                        EventCallback.Factory.Create<List<Guid>>(this, value => { _model.CategoryIds = value; }));
                    content.AddComponentParameter(59, "ValueExpression", (Expression<Func<List<Guid>>>)(() => _model.CategoryIds));
                    content.AddAttribute(60, "ChildContent", (RenderFragment)(fields =>
                    {
                        fields.OpenComponent<MultiSelectFieldSettings>(61);
                        fields.AddComponentParameter(62, "Value", "Id");
                        // FullName and, below, Label must match the private option records'
                        // property names.
                        fields.AddComponentParameter(63, "Text", "FullName");
                        fields.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.CloseElement();

                    content.OpenElement(65, "div");
                    content.AddAttribute(66, "class", "app-field");
                    content.OpenElement(67, "label");
                    content.AddAttribute(68, "class", "app-label");
                    content.AddContent(69, (string)L["Inventory.Stocktaking.Products"]);
                    content.CloseElement();
                    content.OpenComponent<SfMultiSelect<List<Guid>, ProductOption>>(71);
                    content.AddComponentParameter(72, "DataSource", (IEnumerable<ProductOption>)_products);
                    content.AddComponentParameter(73, "Mode", VisualMode.Delimiter);
                    content.AddComponentParameter(74, "AllowFiltering", true);
                    content.AddComponentParameter(75, "Value", _model.ProductIds);
                    content.AddComponentParameter(76, "ValueChanged",
                        EventCallback.Factory.Create<List<Guid>>(this, value => { _model.ProductIds = value; }));
                    content.AddComponentParameter(77, "ValueExpression", (Expression<Func<List<Guid>>>)(() => _model.ProductIds));
                    content.AddAttribute(78, "ChildContent", (RenderFragment)(fields =>
                    {
                        fields.OpenComponent<MultiSelectFieldSettings>(79);
                        fields.AddComponentParameter(80, "Value", "Id");
                        fields.AddComponentParameter(81, "Text", "Label");
                        fields.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.CloseElement();
                }

                content.OpenElement(82, "div");
                content.AddAttribute(83, "class", "app-field");
                content.OpenElement(84, "label");
                content.AddAttribute(85, "class", "app-label");
                content.AddContent(86, (string)L["Inventory.Stocktaking.Committee"]);
                content.CloseElement();
                content.OpenComponent<SfTextBox>(88);
                content.AddComponentParameter(89, "Multiline", true);
                // The placeholder reuses a hint key from another inventory area to describe how
                // persons are entered.
                content.AddComponentParameter(90, "Placeholder", (string)L["Inventory.Internal.ProtocolPersonsHint"]);
                content.AddComponentParameter(91, "Value", _model.Committee);
                content.AddComponentParameter(92, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _model.Committee = value; }));
                content.AddComponentParameter(93, "ValueExpression", (Expression<Func<string>>)(() => _model.Committee));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(95, "div");
                content.AddAttribute(96, "class", "app-field");
                content.OpenElement(97, "label");
                content.AddAttribute(98, "class", "app-label");
                content.AddContent(99, (string)L["Inventory.Movement.Note"]);
                content.CloseElement();
                content.OpenComponent<SfTextBox>(101);
                content.AddComponentParameter(102, "Multiline", true);
                content.AddComponentParameter(103, "Value", _model.Note);
                content.AddComponentParameter(104, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _model.Note = value; }));
                content.AddComponentParameter(105, "ValueExpression", (Expression<Func<string>>)(() => _model.Note));
                content.CloseComponent();
                content.CloseElement();

                // Shown for every kind, before the user confirms.
                content.OpenElement(107, "p");
                content.AddAttribute(108, "class", "app-message");
                content.AddContent(109, (string)L["Inventory.Stocktaking.BlockHint"]);
                content.CloseElement();

                content.OpenElement(111, "div");
                content.AddAttribute(112, "class", "app-actions");
                content.OpenComponent<SfButton>(113);
                content.AddComponentParameter(114, "CssClass", "e-primary");
                content.AddComponentParameter(115, "Disabled", _saving);
                // SaveAsync ignores the click arguments, and the factory adapts the parameterless
                // method to the MouseEventArgs callback.
                content.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                content.AddAttribute(117, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(118, (string)L["Inventory.Stocktaking.Open"]);
                }));
                content.CloseComponent();
                content.OpenComponent<SfButton>(120);
                // Cancel only hides the dialog; nothing is reset here, because the next OpenAsync
                // builds a new model anyway.
                content.AddComponentParameter(121, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
                content.AddAttribute(122, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(123, (string)L["Common.Cancel"]);
                }));
                content.CloseComponent();
                content.CloseElement();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Entry point for the parent component. Steps run in order: kind options, the three loads, a
    /// new model whose default warehouse depends on the loaded list, then showing the dialog.
    /// </summary>
    public async Task OpenAsync()
    {
        // Kind options are rebuilt on each open from every value of the enum, with text from the
        // localizer.
        _kinds = Enum.GetValues<StocktakingKind>()
            .Select(k => new SelectOption<StocktakingKind>(k, L.Enum(k))).ToList();

        // The three requests run one after another inside TryAsync, and each list is replaced only
        // once its own request has returned.
        await TryAsync(async () =>
        {
            _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");
            _categories = await Api.GetAsync<List<CategoryOption>>("api/catalog/categories");
            var products = await Api.GetAsync<List<ProductLookup>>("api/catalog/products");
            // Drops inactive products and products whose kind is "Service"; a product with a null
            // Kind is kept. For Code "A1" and Name "Bolt" the label is "A1 – Bolt".
            _products = products.Where(p => p.IsActive && p.Kind != "Service")
                .Select(p => new ProductOption(p.Id, $"{p.Code} – {p.Name}")).ToList();
        });

        // Preselects the first usable warehouse. With [A unusable, B usable] the model gets B's
        // Id, and with no usable warehouse it gets Guid.Empty.
        _model = new OpenStocktakingRequest { WarehouseId = _warehouses.FirstOrDefault(w => w.CanUse)?.Id ?? Guid.Empty };
        _open = true;
        // OpenAsync is called from outside this component's own event handlers, so it has to
        // request a render for the dialog to appear.
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Set before the request so the button is disabled while the post is awaited; the finally
        // block clears it even if the post throws.
        _saving = true;
        try
        {
            CreatedResponse? created = null;
            // created is set inside the lambda, so it stays null if the request never returns a
            // body. The dialog closes and OnSaved fires only when TryAsync reports success and a
            // response object exists; otherwise the form stays open with its input intact.
            if (await TryAsync(async () =>
                created = await Api.PostAsync<CreatedResponse>("api/inventory/stocktakings", _model)) && created is not null)
            {
                _open = false;
                await OnSaved.InvokeAsync(created.Id);
            }
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Private shapes for the catalog endpoints and the multi-select items; their property names
    /// are the ones the field settings refer to.
    /// </summary>
    private sealed record CategoryOption(Guid Id, string FullName);
    /// <summary>
    /// Kind defaults to null, so products returned without a kind still deserialize and pass the
    /// "Service" filter.
    /// </summary>
    private sealed record ProductLookup(Guid Id, string Code, string Name, bool IsActive, string? Kind = null);
    private sealed record ProductOption(Guid Id, string Label);
}
