/*
 * A modal Blazor dialog, built by hand with RenderTreeBuilder, for creating or editing a stock
 * movement of type Receipt, Issue or Transfer. A caller invokes OpenAsync, which loads warehouses
 * and products through Api, decides which types are offered, fills _model either fresh or from the
 * given movement, and opens the dialog. Every input binds straight to _model and its line objects,
 * so the form holds no separate state. A valid submit runs SaveAsync, which clears the warehouse
 * side the type hides, POSTs or PUTs the document, closes the dialog and raises OnSaved. _editing
 * switches the whole UI between create and edit mode.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client;

// Приход / расход / перемещение.
public class MovementDialog : PluginComponentBase
{
    /// <summary>
    /// Receives the id of the created or updated movement, and is raised only after the save call
    /// reports success.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnSaved { get; set; }

    /// <summary>
    /// Used in OpenAsync to resolve an optional IProductPicker; when none is registered the
    /// bulk-add button is not rendered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// The full list returned by the API, unusable warehouses included; Own and Any filter it
    /// separately for each dropdown.
    /// </summary>
    private List<WarehouseDto> _warehouses = new();
    /// <summary>
    /// Products offered in the line dropdowns: active and not of kind Service. PickAsync also
    /// checks picked products against this list.
    /// </summary>
    private List<ProductOption> _products = new();
    /// <summary>
    /// Rebuilt on every OpenAsync, because the Transfer option depends on a document-type switch
    /// that can change between openings.
    /// </summary>
    private List<SelectOption<StockMovementType>> _types = new();
    /// <summary>
    /// The form model. OpenAsync replaces it on each open, so the EditForm receives a new Model and
    /// starts with fresh validation state.
    /// </summary>
    private CreateStockMovementRequest _model = new();
    /// <summary>
    /// Null means create mode. Otherwise it holds the document being edited, and its Number and
    /// Status feed the header and the posted hint.
    /// </summary>
    private StockMovementDto? _editing;
    private IProductPicker? _picker;
    /// <summary>
    /// Kept in step with the dialog through VisibleChanged, so closing by the close icon also sets
    /// it to false.
    /// </summary>
    private bool _dialogOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "760px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _dialogOpen);
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _dialogOpen = v));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header =>
                header.AddContent(0, _editing is null ? (string)L["Inventory.Movement.New"] : $"{L["Inventory.Movement.Edit"]} {_editing.Number}")));
            dialog.AddAttribute(2, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<EditForm>(0);
                content.AddComponentParameter(1, "Model", _model);
                // SaveAsync runs only after validation passes; an invalid submit leaves the dialog
                // open with the messages shown.
                content.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
                content.AddComponentParameter(3, "id", "movement-form");
                // The EditContext argument is ignored, and RenderForm is passed as a method group
                // that renders into the form's builder.
                content.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(_ => RenderForm));
                content.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder form)
    {
        form.OpenComponent<FluentValidator<CreateStockMovementRequest>>(0);
        form.CloseComponent();

        form.OpenElement(1, "div");
        form.AddAttribute(2, "class", "app-form-grid");

        form.OpenElement(3, "div");
        form.AddAttribute(4, "class", "app-field");
        form.OpenElement(5, "label");
        form.AddContent(6, (string)L["Inventory.Movement.Type"]);
        form.CloseElement();
        // The type can be chosen only on create. In edit mode it is shown as text, and the PUT in
        // SaveAsync does not send a type anyway.
        if (_editing is null)
        {
            form.OpenComponent<EnumDropDown<StockMovementType>>(7);
            form.AddComponentParameter(8, "Options", _types);
            form.AddComponentParameter(9, "Value", _model.Type);
            form.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<StockMovementType>(this, v => _model.Type = v));
            form.CloseComponent();
        }
        else
        {
            form.OpenElement(11, "div");
            form.AddContent(12, L.Enum(_model.Type));
            form.CloseElement();
        }
        form.CloseElement();

        // Source side: rendered for every type except Receipt, offered only from usable warehouses
        // plus the current choice, and enabled only on create.
        if (_model.Type != StockMovementType.Receipt)
            form.AddContent(13, WarehouseField("Inventory.Movement.Source", Own(_model.SourceWarehouseId), _editing is null,
                _model.SourceWarehouseId, v => _model.SourceWarehouseId = v, () => _model.SourceWarehouseId));

        // Issue has no target side, Receipt has no source side, and Transfer has both. The
        // target stays editable when editing a Transfer, while the source is fixed once the
        // document exists.
        if (_model.Type != StockMovementType.Issue)
            form.AddContent(14, WarehouseField("Inventory.Movement.Target",
                _model.Type == StockMovementType.Transfer ? Any(_model.TargetWarehouseId) : Own(_model.TargetWarehouseId),
                _editing is null || _model.Type == StockMovementType.Transfer,
                _model.TargetWarehouseId, v => _model.TargetWarehouseId = v, () => _model.TargetWarehouseId));
        form.CloseElement();

        // In edit mode a note explains that warehouses are fixed. On create, an alert appears when
        // no warehouse has CanUse set, but the rest of the form still renders.
        if (_editing is not null)
        {
            form.OpenElement(15, "p");
            form.AddAttribute(16, "class", "app-message");
            form.AddContent(17, (string)L["Inventory.Movement.WarehouseFixed"]);
            form.CloseElement();
        }
        else if (!_warehouses.Any(w => w.CanUse))
        {
            form.OpenElement(18, "p");
            form.AddAttribute(19, "class", "app-error");
            form.AddAttribute(20, "role", "alert");
            form.AddContent(21, (string)L["Inventory.Warehouse.NoneUsable"]);
            form.CloseElement();
        }

        form.OpenElement(22, "h2");
        form.AddContent(23, (string)L["Common.Lines"]);
        form.CloseElement();

        form.OpenElement(24, "table");
        form.AddAttribute(25, "class", "app-lines");
        form.OpenElement(26, "thead");
        form.OpenElement(27, "tr");
        form.OpenElement(28, "th");
        form.AddAttribute(29, "class", "app-line-no");
        form.AddContent(30, (string)L["Print.No"]);
        form.CloseElement();
        form.OpenElement(31, "th");
        form.AddContent(32, (string)L["Inventory.Product"]);
        form.CloseElement();
        form.OpenElement(33, "th");
        form.AddContent(34, (string)L["Common.Quantity"]);
        form.CloseElement();
        // LineRow adds its price cell under the same Receipt condition, so header and cells stay
        // aligned only while both checks match.
        if (_model.Type == StockMovementType.Receipt)
        {
            form.OpenElement(35, "th");
            form.AddContent(36, (string)L["Inventory.Movement.UnitPrice"]);
            form.CloseElement();
        }
        // An empty header cell over the per-row delete buttons.
        form.AddMarkupContent(37, "<th></th>");
        form.CloseElement();
        form.CloseElement();
        form.OpenElement(38, "tbody");
        // Every row uses sequence number 39 and no key, so Blazor matches rows by position when
        // lines are added or removed.
        foreach (var line in _model.Lines)
            form.AddContent(39, LineRow(line));
        form.CloseElement();
        form.CloseElement();

        form.OpenComponent<SfButton>(40);
        form.AddComponentParameter(41, "CssClass", "e-small");
        form.AddComponentParameter(42, "type", "button");
        // Appends a blank line to _model.Lines. The callback rerenders the component, so the new
        // row appears at once.
        form.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _model.Lines.Add(new StockMovementLineRequest())));
        form.AddAttribute(44, "ChildContent", Text("Common.AddLine"));
        form.CloseComponent();

        // Shown only when a picker was resolved and its IsAllowedAsync returned true during the
        // last OpenAsync.
        if (_picker is not null)
        {
            form.OpenComponent<SfButton>(45);
            form.AddComponentParameter(46, "CssClass", "e-small");
            form.AddComponentParameter(47, "type", "button");
            form.AddComponentParameter(48, "IconCss", "e-icons e-plus");
            form.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
            form.AddAttribute(50, "ChildContent", Text("Catalog.Picker.AddMany"));
            form.CloseComponent();
        }

        form.OpenElement(51, "div");
        form.AddAttribute(52, "class", "app-field");
        form.OpenComponent<SfTextBox>(53);
        form.AddComponentParameter(54, "Multiline", true);
        form.AddComponentParameter(55, "Placeholder", (string)L["Inventory.Movement.Note"]);
        form.AddComponentParameter(56, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Auto);
        form.AddComponentParameter(57, "Value", _model.Note);
        form.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.Note = v));
        // ValueExpression tells the text box which model field it edits, so validation messages
        // for Note attach to this input.
        form.AddComponentParameter(59, "ValueExpression", (Expression<Func<string>>)(() => _model.Note));
        form.CloseComponent();
        form.CloseElement();

        // The Post checkbox is offered only on create. In edit mode Post is still copied from the
        // status, but the update request carries no Post field.
        if (_editing is null)
        {
            form.OpenElement(60, "div");
            form.AddAttribute(61, "class", "app-field");
            form.OpenComponent<SfCheckBox<bool>>(62);
            form.AddComponentParameter(63, "Label", (string)L["Inventory.Movement.PostImmediately"]);
            form.AddComponentParameter(64, "Checked", _model.Post);
            form.AddComponentParameter(65, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _model.Post = v));
            form.AddComponentParameter(66, "CheckedExpression", (Expression<Func<bool>>)(() => _model.Post));
            form.CloseComponent();
            form.CloseElement();
        }
        else if (_editing.Status == StockMovementStatus.Posted)
        {
            form.OpenElement(67, "p");
            form.AddAttribute(68, "class", "app-message");
            form.AddContent(69, (string)L["Inventory.Movement.PostedEditHint"]);
            form.CloseElement();
        }

        // Lists every validation message for the form, including those of line fields that have no
        // ValidationMessage of their own.
        form.OpenComponent<ValidationSummary>(70);
        form.CloseComponent();

        form.OpenElement(71, "div");
        form.AddAttribute(72, "class", "app-actions");
        form.OpenComponent<SfButton>(73);
        form.AddComponentParameter(74, "CssClass", "e-primary");
        form.AddComponentParameter(75, "type", "submit");
        form.AddAttribute(76, "ChildContent", Text("Common.Save"));
        form.CloseComponent();
        form.OpenComponent<SfButton>(77);
        form.AddComponentParameter(78, "type", "button");
        // Cancel only hides the dialog; the entered data stays in _model until the next OpenAsync
        // replaces it.
        form.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialogOpen = false));
        form.AddAttribute(80, "ChildContent", Text("Common.Cancel"));
        form.CloseComponent();
        form.CloseElement();
    }

    /// <summary>
    /// Builds a labelled warehouse dropdown over the given list, showing Name and storing Id. The
    /// field expression feeds both ValueExpression and the ValidationMessage, so errors for that
    /// model property appear under this dropdown.
    /// </summary>
    private RenderFragment WarehouseField(string label, IEnumerable<WarehouseDto> source, bool enabled,
        Guid? value, Action<Guid?> setValue, Expression<Func<Guid?>> field) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, (string)L[label]);
        builder.CloseElement();
        builder.OpenComponent<SfDropDownList<Guid?, WarehouseDto>>(4);
        builder.AddComponentParameter(5, "DataSource", source);
        builder.AddComponentParameter(6, "Enabled", enabled);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", field);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(0);
            settings.AddComponentParameter(1, "Value", "Id");
            settings.AddComponentParameter(2, "Text", "Name");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<Guid?>>(11);
        builder.AddComponentParameter(12, "For", field);
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// Renders one editable row. The lambdas capture the line object itself rather than an index,
    /// so edits and deletion reach the right line even after other rows are removed.
    /// </summary>
    private RenderFragment LineRow(StockMovementLineRequest line) => row =>
    {
        row.OpenElement(0, "tr");

        row.OpenElement(1, "td");
        row.AddAttribute(2, "class", "app-line-no");
        // The row number is computed at render time. With three lines, deleting the second makes
        // the former third line show 2.
        row.AddContent(3, _model.Lines.IndexOf(line) + 1);
        row.CloseElement();

        row.OpenElement(4, "td");
        row.OpenComponent<SearchableDropDown<ProductOption>>(5);
        row.AddComponentParameter(6, "Items", _products);
        // ProductOption.Matches filters the dropdown while typing, by label text or by exact
        // barcode.
        row.AddComponentParameter(7, "Matches", (Func<ProductOption, string, bool>)ProductOption.Matches);
        row.AddComponentParameter(8, "Value", line.ProductId);
        row.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Guid>(this, v => line.ProductId = v));
        row.CloseComponent();
        row.CloseElement();

        row.OpenElement(10, "td");
        row.AddAttribute(11, "class", "app-number");
        row.OpenComponent<SfNumericTextBox<decimal>>(12);
        row.AddComponentParameter(13, "ShowSpinButton", false);
        // Negative quantities are blocked in the box. The format shows up to four decimals, so 1.5
        // displays as "1.5" and 2 as "2".
        row.AddComponentParameter(14, "Min", 0m);
        row.AddComponentParameter(15, "Format", "0.####");
        row.AddComponentParameter(16, "Value", line.Quantity);
        row.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => line.Quantity = v));
        row.AddComponentParameter(18, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
        row.CloseComponent();
        row.CloseElement();

        if (_model.Type == StockMovementType.Receipt)
        {
            row.OpenElement(19, "td");
            row.AddAttribute(20, "class", "app-number");
            // The price is nullable, so a Receipt line may leave it empty. N2 with Decimals 2 and
            // ValidateDecimalOnType keeps input to two decimal places while typing.
            row.OpenComponent<SfNumericTextBox<decimal?>>(21);
            row.AddComponentParameter(22, "ShowSpinButton", false);
            row.AddComponentParameter(23, "Min", (decimal?)0m);
            row.AddComponentParameter(24, "Format", "N2");
            row.AddComponentParameter(25, "Decimals", (int?)2);
            row.AddComponentParameter(26, "ValidateDecimalOnType", true);
            row.AddComponentParameter(27, "Value", line.UnitPrice);
            row.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => line.UnitPrice = v));
            row.AddComponentParameter(29, "ValueExpression", (Expression<Func<decimal?>>)(() => line.UnitPrice));
            row.CloseComponent();
            row.CloseElement();
        }

        row.OpenElement(30, "td");
        row.OpenComponent<SfButton>(31);
        row.AddComponentParameter(32, "CssClass", "e-small e-flat");
        row.AddComponentParameter(33, "type", "button");
        // Removes the line by reference. Removing the last line leaves the table empty; unlike
        // PickAsync, no blank line is added back here.
        row.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _model.Lines.Remove(line)));
        row.AddAttribute(35, "ChildContent", Text("Common.Delete"));
        row.CloseComponent();
        row.CloseElement();

        row.CloseElement();
    };

    /// <summary>
    /// Wraps a localized string in a fragment for use as button content.
    /// </summary>
    private RenderFragment Text(string key) => builder => builder.AddContent(0, (string)L[key]);

    public async Task OpenAsync(StockMovementDto? movement = null)
    {
        // Only Receipt and Issue are always offered. Transfer appears only while the
        // "inventory.transfer" document type is enabled, and any other enum values are never
        // offered.
        _types = EnumOptions<StockMovementType>().Where(o =>
            o.Value is StockMovementType.Receipt or StockMovementType.Issue || (o.Value == StockMovementType.Transfer && DocumentTypes.IsEnabled("inventory.transfer"))).ToList();

        // Warehouses are fetched first, then products, both inside one TryAsync.
        await TryAsync(async () =>
        {
            _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");

            var products = await Api.GetAsync<List<ProductLookup>>("api/catalog/products");
            // Only ProductLookup fields are read, and a missing barcode list becomes an empty one
            // so Matches can search it without a null check.
            _products = products.Where(p => p.IsActive && p.Kind != "Service" /* услуга не оприходуется */)
                .Select(p => new ProductOption(p.Id, $"{p.Code} – {p.Name}", p.Barcodes ?? [])).ToList();
        });

        _editing = movement;
        // Resolved on every open. It is null when no picker is registered or when IsAllowedAsync
        // returns false.
        _picker = Services.GetService<IProductPicker>() is { } picker && await picker.IsAllowedAsync() ? picker : null;

        // Единственный складируемый склад сразу проставляется — иначе при создании надо будет выбирать то,
        // что всё равно одно; создатель его может поменять.
        var usable = _warehouses.Where(w => w.CanUse).ToList();
        // With exactly one usable warehouse its id prefills both sides; with zero, or two or more,
        // both start empty. Receipt and Issue later drop the side they do not use.
        var only = usable.Count == 1 ? usable[0].Id : (Guid?)null;

        // Edit mode copies each line into a new request object, so editing in the dialog does not
        // change the lines of the movement passed in. Create mode starts with one blank line.
        _model = movement is null
            ? new CreateStockMovementRequest { SourceWarehouseId = only, TargetWarehouseId = only, Lines = [new StockMovementLineRequest()] }
            : new CreateStockMovementRequest
            {
                Type = movement.Type,
                SourceWarehouseId = movement.SourceWarehouseId,
                TargetWarehouseId = movement.TargetWarehouseId,
                Note = movement.Note,
                Post = movement.Status == StockMovementStatus.Posted,
                Lines = [.. movement.Lines.Select(l => new StockMovementLineRequest { ProductId = l.ProductId, Quantity = l.Quantity, UnitPrice = l.UnitPrice })]
            };
        _dialogOpen = true;
        // OpenAsync is called from outside this component's own event handlers, so it asks for a
        // render itself after setting _dialogOpen.
        StateHasChanged();
    }

    /// <summary>
    /// Lets the user pick several goods at once and merges them into the lines. The picker receives
    /// the product ids already used, leaving out blank lines.
    /// </summary>
    private async Task PickAsync()
    {
        var pick = await _picker!.PickAsync(new ProductPickerOptions
        {
            GoodsOnly = true,
            Existing = _model.Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).ToList(),
        });
        // When the picker returns null there is nothing to merge.
        if (pick is null)
            return;

        // Услуга не оприходуется и не списывается со склада — такое правило уже есть и на «+ Строка»
        pick.MergeInto(_model.Lines, l => l.ProductId, l => l.ProductId == Guid.Empty, (l, qty) => l.Quantity += qty,
            picked => _products.Any(p => p.Id == picked.Id) ? new StockMovementLineRequest { ProductId = picked.Id, Quantity = picked.Quantity } : null);

        if (_model.Lines.Count == 0)
            _model.Lines.Add(new StockMovementLineRequest()); // очищен последней строкой — пустая строка возвращается всегда, как в «+ Строка»
    }

    // Недоступный склад не предлагается выбором — оставляется только как уже выбранный
    // у редактируемого документа, чтобы не сбрасывать его при открытии.
    private IEnumerable<WarehouseDto> Own(Guid? chosen) => _warehouses.Where(w => w.CanUse || w.Id == chosen);
    /// <summary>
    /// Used for a Transfer target: any active, unblocked warehouse is offered even if CanUse is
    /// false, plus the current choice.
    /// </summary>
    private IEnumerable<WarehouseDto> Any(Guid? chosen) => _warehouses.Where(w => (w.IsActive && !w.Blocked) || w.Id == chosen);

    private async Task SaveAsync()
    {
        // In create mode this starts as Guid.Empty and is replaced by the id from the POST
        // response.
        var id = _editing?.Id ?? Guid.Empty;

        // Скрытая под типом сторона не должна уехать на сервер.
        if (_model.Type == StockMovementType.Receipt)
            _model.SourceWarehouseId = null;
        else if (_model.Type == StockMovementType.Issue)
            _model.TargetWarehouseId = null;

        // Create sends the whole model, Post included. Update sends only the warehouses, note and
        // lines, so type and posting cannot change through this dialog.
        var ok = _editing is null
            ? await TryAsync(async () =>
            {
                var created = await Api.PostAsync<CreatedResponse>("api/inventory/movements", _model);
                id = created.Id;
            }, "Common.Saved")
            : await TryAsync(() => Api.PutAsync($"api/inventory/movements/{id}", new UpdateStockMovementRequest
            {
                SourceWarehouseId = _model.SourceWarehouseId,
                TargetWarehouseId = _model.TargetWarehouseId,
                Note = _model.Note,
                Lines = _model.Lines
            }), "Common.Saved");

        // On failure the dialog stays open and keeps the user's input for another try.
        if (!ok)
            return;
        _dialogOpen = false;
        // This runs only after a successful save and the closing of the dialog.
        await OnSaved.InvokeAsync(id);
    }

    /// <summary>
    /// A dropdown entry whose label combines code and name. Matches finds a label substring
    /// ignoring culture case, but a barcode only on a full match: "bolt" finds a product labelled
    /// "B-1 – Bolt", while a barcode must be typed in full, not just its first digits.
    /// </summary>
    private sealed record ProductOption(Guid Id, string Label, IReadOnlyList<string> Barcodes)
    {
        // Поиск по коду и названию, а также по ШК
        public static bool Matches(ProductOption option, string text) =>
            option.Label.Contains(text, StringComparison.CurrentCultureIgnoreCase) || option.Barcodes.Contains(text, StringComparer.OrdinalIgnoreCase);
    }

    // Своя запись в клиенте под ответ GET api/catalog/products — нужны только эти поля.
    private sealed record ProductLookup(Guid Id, string Code, string Name, bool IsActive, IReadOnlyList<string>? Barcodes = null, string? Kind = null);
}
