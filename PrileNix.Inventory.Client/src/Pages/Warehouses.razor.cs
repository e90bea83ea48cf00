/*
 * Renders a warehouse management page entirely in code: a searchable list of warehouses and a
 * modal dialog holding an edit form. On initialization it loads owner options and then warehouses
 * from the inventory API. The owner column and owner drop-down appear only when the owners
 * response reports owners as used. The ribbon's new action and the inline edit action both go
 * through Open, which replaces the form model and shows the dialog. After form validation passes,
 * saving checks the owner rule, sends a PUT or POST, and reloads the list on success.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages;

[Authorize(Policy = "Permission:inventory.warehouses.manage")]
[Route("/inventory/warehouses")]
public class Warehouses : PluginComponentBase
{
    /// <summary>
    /// Null means the dialog creates a warehouse; otherwise it holds the Id being edited, which
    /// picks PUT over POST in SaveAsync and the Edit header over the New one.
    /// </summary>
    private Guid? _editingId;
    /// <summary>
    /// Bound to the dialog's Visible parameter. Open sets it true; Cancel, a successful save and
    /// the dialog's own VisibleChanged callback set it false.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Set by SaveAsync and reset by Open; while true, a required message shows under the owner
    /// drop-down.
    /// </summary>
    private bool _ownerMissing;
    /// <summary>
    /// Empty until OnInitialized fills it, so the list gets no ribbon actions before
    /// initialization.
    /// </summary>
    private IReadOnlyList<RibbonAction> _ribbon = [];
    private List<WarehouseDto> _warehouses = [];
    /// <summary>
    /// Each call to Open assigns a new instance, so edits left in a cancelled dialog do not carry
    /// into the next one.
    /// </summary>
    private SaveWarehouseRequest _model = new();
    /// <summary>
    /// Defaults to unused with no options, so the owner column and owner field stay hidden until
    /// LoadAsync replaces it.
    /// </summary>
    private WarehouseOwnersDto _owners = new(false, []);
    /// <summary>
    /// Assigned in the constructor because the field is readonly and its Run delegate calls the
    /// instance method Open.
    /// </summary>
    private readonly IReadOnlyList<ListAction<WarehouseDto>> _actions;

    public Warehouses()
    {
        _actions =
        [
            new ListAction<WarehouseDto>
            {
                Key = "inventory.warehouse.edit",
                LabelKey = "Common.Edit",
                Icon = "e-icons e-edit",
                Placement = ListActionPlacement.Inline,
                Run = row =>
                {
                    Open(row);
                    return Task.CompletedTask;
                }
            }
        ];
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, because Blazor's diff matches
    /// frames by them across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["Inventory.Warehouses"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-page-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, (string)L["Inventory.Warehouses"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SimpleList<WarehouseDto>>(7);
        // LoadAsync assigns a new list here rather than mutating the old one, so the list receives
        // a new reference after each reload.
        builder.AddComponentParameter(8, "Items", (IEnumerable<WarehouseDto>)_warehouses);
        builder.AddComponentParameter(9, "OnRefresh", (Func<Task>)LoadAsync);
        // Search matches against code, name and address joined by spaces; a null part becomes an
        // empty string in C# concatenation.
        builder.AddComponentParameter(10, "SearchText", (Func<WarehouseDto, string>)(w => w.Code + " " + w.Name + " " + w.Address));
        builder.AddComponentParameter(11, "Actions", _actions);
        // Rows whose IsActive is false are passed as inactive.
        builder.AddComponentParameter(12, "Inactive", (Func<WarehouseDto, bool>)(w => !w.IsActive));
        builder.AddComponentParameter(13, "RibbonActions", _ribbon);
        builder.AddAttribute(14, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();

        builder.OpenComponent<SfDialog>(15);
        builder.AddComponentParameter(16, "IsModal", true);
        builder.AddComponentParameter(17, "Width", "480px");
        builder.AddComponentParameter(18, "ShowCloseIcon", true);
        builder.AddComponentParameter(19, "Visible", _dialogOpen);
        // Keeps _dialogOpen in step when the dialog closes itself, for example through the close
        // icon, so the next render does not reopen it.
        builder.AddComponentParameter(20, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _dialogOpen = value));
        // The nested fragment numbers its own frames from 0, independent of the outer builder's
        // sequence.
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header =>
                header.AddContent(0, (string)(_editingId is null
                    ? L["Inventory.Warehouse.New"]
                    : L["Inventory.Warehouse.Edit"]))));
            dialog.AddAttribute(2, "Content", (RenderFragment)BuildForm);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers 10 to 14 belong to the optional owner column, so the Active column keeps 15
    /// to 19 whether or not that column is rendered.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", "Code");
        builder.AddComponentParameter(2, "HeaderText", (string)L["Common.Code"]);
        builder.AddComponentParameter(3, "Width", "140");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(4);
        builder.AddComponentParameter(5, "Field", "Name");
        builder.AddComponentParameter(6, "HeaderText", (string)L["Common.Name"]);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(7);
        builder.AddComponentParameter(8, "Field", "Address");
        builder.AddComponentParameter(9, "HeaderText", (string)L["Inventory.Warehouse.Address"]);
        builder.CloseComponent();

        if (_owners.Used)
        {
            builder.OpenComponent<GridColumn>(10);
            builder.AddComponentParameter(11, "Field", "OwnerName");
            builder.AddComponentParameter(12, "HeaderText", (string)L["Inventory.Warehouse.Owner"]);
            builder.AddComponentParameter(13, "Width", "220");
            // Grid templates receive the row as object, so it is cast back to WarehouseDto; the
            // cell shows the owner name, followed by a warning marker with a tooltip when the
            // warehouse is blocked.
            builder.AddAttribute(14, "Template", (RenderFragment<object>)(context => cell =>
            {
                var warehouse = (WarehouseDto)context;
                cell.AddContent(0, warehouse.OwnerName);
                if (warehouse.Blocked)
                {
                    cell.OpenElement(1, "span");
                    cell.AddAttribute(2, "class", "app-warning-text");
                    cell.AddAttribute(3, "title", (string)L["Inventory.Warehouse.BlockedHint"]);
                    cell.AddContent(4, (string)L["Inventory.Warehouse.Blocked"]);
                    cell.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<GridColumn>(15);
        builder.AddComponentParameter(16, "Field", "IsActive");
        builder.AddComponentParameter(17, "HeaderText", (string)L["Common.Active"]);
        builder.AddComponentParameter(18, "Width", "110");
        // Shows the active flag as a yes/no badge instead of raw text.
        builder.AddAttribute(19, "Template", (RenderFragment<object>)(context => cell =>
        {
            cell.OpenComponent<YesNoBadge>(0);
            cell.AddComponentParameter(1, "Value", ((WarehouseDto)context).IsActive);
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// SaveAsync runs only through OnValidSubmit, so it is reached only after the form's validation
    /// passes; the EditContext passed to ChildContent is ignored.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "Model", _model);
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(3, "id", "warehouse-form");
        builder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFields));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each helper call takes a block of consecutive sequence numbers starting at the value passed,
    /// so callers leave gaps: a text box at 10 uses 10 to 16, and its validation message at 20 uses
    /// 20 and 21.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentValidator<SaveWarehouseRequest>>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "app-field");
        AddTextBox(builder, 10, "Common.Code", _model.Code, value => _model.Code = value, () => _model.Code);
        AddValidationMessage(builder, 20, () => _model.Code);
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "app-message");
        builder.AddContent(32, (string)L["Inventory.Warehouse.CodeHint"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "app-field");
        AddTextBox(builder, 50, "Common.Name", _model.Name, value => _model.Name = value, () => _model.Name);
        AddValidationMessage(builder, 60, () => _model.Name);
        builder.CloseElement();

        // The owner field is rendered only when owners are used; its label carries an asterisk
        // because SaveAsync can demand an owner.
        if (_owners.Used)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "app-field");
            builder.OpenElement(72, "label");
            builder.AddAttribute(73, "class", "app-label");
            builder.AddContent(74, (string)L["Inventory.Warehouse.Owner"]);
            builder.AddContent(75, " *");
            builder.CloseElement();
            // The drop-down is bound to the nullable OwnerId, with the option's Id as the value
            // and its Name as the displayed text.
            builder.OpenComponent<SfDropDownList<Guid?, WarehouseOwnerOption>>(76);
            builder.AddComponentParameter(77, "DataSource", (IEnumerable<WarehouseOwnerOption>)_owners.Options);
            builder.AddComponentParameter(78, "Value", _model.OwnerId);
            builder.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _model.OwnerId = value));
            builder.AddComponentParameter(80, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.OwnerId));
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(0);
                fields.AddComponentParameter(1, "Value", "Id");
                fields.AddComponentParameter(2, "Text", "Name");
                fields.CloseComponent();
            }));
            builder.CloseComponent();
            // The required message here comes from _ownerMissing, which SaveAsync sets, not from
            // the form validator.
            if (_ownerMissing)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "app-error");
                builder.AddAttribute(84, "role", "alert");
                builder.AddContent(85, (string)L["Validation.Required"]);
                builder.CloseElement();
            }
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "app-message");
            builder.AddContent(88, (string)L["Inventory.Warehouse.BlockedHint"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "app-field");
        AddCheckBox(builder, 92, "Common.Active", _model.IsActive, value => _model.IsActive = value, () => _model.IsActive);
        builder.CloseElement();

        builder.OpenElement(100, "fieldset");
        builder.AddAttribute(101, "class", "app-fieldset");
        builder.OpenElement(102, "legend");
        builder.AddContent(103, (string)L["Inventory.Warehouse.Address"]);
        builder.CloseElement();

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "app-field");
        AddCheckBox(builder, 106, "Inventory.Warehouse.UseCompanyAddress", _model.UseCompanyAddress,
            value => _model.UseCompanyAddress = value, () => _model.UseCompanyAddress);
        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "app-field");
        // Address fields are disabled while the company address is used, but their values stay in
        // the model and are still sent on save.
        AddTextBox(builder, 122, "Company.Street", _model.Street, value => _model.Street = value, () => _model.Street,
            !_model.UseCompanyAddress);
        AddValidationMessage(builder, 130, () => _model.Street);
        builder.CloseElement();

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "app-form-columns");
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "app-field");
        AddTextBox(builder, 144, "Company.PostalCode", _model.PostalCode, value => _model.PostalCode = value,
            () => _model.PostalCode, !_model.UseCompanyAddress);
        builder.CloseElement();
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "app-field");
        AddTextBox(builder, 154, "Company.City", _model.City, value => _model.City = value, () => _model.City,
            !_model.UseCompanyAddress);
        AddValidationMessage(builder, 162, () => _model.City);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "app-field");
        AddTextBox(builder, 172, "Company.Country", _model.Country, value => _model.Country = value,
            () => _model.Country, !_model.UseCompanyAddress);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "app-actions");
        builder.OpenComponent<SfButton>(182);
        builder.AddComponentParameter(183, "CssClass", "e-primary");
        // A submit-type button submits the surrounding EditForm, which validates and then calls
        // SaveAsync.
        builder.AddComponentParameter(184, "type", "submit");
        builder.AddAttribute(185, "ChildContent", (RenderFragment)(button => button.AddContent(0, (string)L["Common.Save"])));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(186);
        builder.AddComponentParameter(187, "type", "button");
        // Cancel only hides the dialog; the model stays as it is until the next Open replaces it.
        builder.AddComponentParameter(188, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _dialogOpen = false; }));
        builder.AddAttribute(189, "ChildContent", (RenderFragment)(button => button.AddContent(0, (string)L["Common.Cancel"])));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence + 6. When enabled is null, the Enabled parameter is skipped
    /// so the component keeps its default, while the remaining offsets stay fixed for diffing.
    /// </summary>
    private void AddTextBox(RenderTreeBuilder builder, int sequence, string placeholderKey, string value,
        Action<string> setValue, Expression<Func<string>> valueExpression, bool? enabled = null)
    {
        builder.OpenComponent<SfTextBox>(sequence);
        builder.AddComponentParameter(sequence + 1, "Placeholder", (string)L[placeholderKey]);
        builder.AddComponentParameter(sequence + 2, "FloatLabelType", FloatLabelType.Always);
        if (enabled is { } isEnabled)
        {
            builder.AddComponentParameter(sequence + 3, "Enabled", isEnabled);
        }
        builder.AddComponentParameter(sequence + 4, "Value", value);
        builder.AddComponentParameter(sequence + 5, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        // The value expression identifies the bound model field, which lets form validation link
        // its messages to this input.
        builder.AddComponentParameter(sequence + 6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the form's validation messages for the field that the expression names; uses sequence
    /// and sequence + 1.
    /// </summary>
    private static void AddValidationMessage(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field)
    {
        builder.OpenComponent<ValidationMessage<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence + 4, so callers must leave at least five numbers before the
    /// next frame.
    /// </summary>
    private void AddCheckBox(RenderTreeBuilder builder, int sequence, string labelKey, bool value,
        Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenComponent<SfCheckBox<bool>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", (string)L[labelKey]);
        builder.AddComponentParameter(sequence + 2, "Checked", value);
        builder.AddComponentParameter(sequence + 3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(sequence + 4, "CheckedExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// The ribbon's new action calls Open with null, which starts a blank form, and carries the
    /// manage permission key.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ribbon =
        [
            RibbonAction.Create("inventory.warehouse.new", "Inventory.Warehouse.New",
                () => Open(null),
                "inventory.warehouses.manage")
        ];
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Owners are fetched before warehouses and awaited in turn, so an exception from the first
    /// request skips the second.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _owners = await Api.GetAsync<WarehouseOwnersDto>("api/inventory/warehouses/owners");
        _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");
    });

    /// <summary>
    /// For a new warehouse, an owner is preselected only when exactly one option exists: one option
    /// gives its Id, while zero or two give null. For an edited warehouse, its OwnerId is kept only
    /// if it is still among the options, otherwise null, so the user must pick one again.
    /// </summary>
    private void Open(WarehouseDto? warehouse)
    {
        _editingId = warehouse?.Id;
        _model = warehouse is null
            ? new SaveWarehouseRequest
            {
                OwnerId = _owners.Options is [var only] ? only.Id : null
            }
            : new SaveWarehouseRequest
            {
                OwnerId = _owners.Options.Any(o => o.Id == warehouse.OwnerId)
                    ? warehouse.OwnerId
                    : null,
                Code = warehouse.Code,
                Name = warehouse.Name,
                IsActive = warehouse.IsActive,
                UseCompanyAddress = warehouse.UseCompanyAddress,
                Street = warehouse.Street,
                PostalCode = warehouse.PostalCode,
                City = warehouse.City,
                Country = warehouse.Country
            };
        // Clears any required message left from an earlier save attempt.
        _ownerMissing = false;
        _dialogOpen = true;
    }

    private async Task SaveAsync()
    {
        // An owner is required only when options exist, none is chosen, and the warehouse is
        // active. Example: with two options, no owner and IsActive true, the save stops and the
        // message shows; with IsActive false, it proceeds.
        _ownerMissing = _owners.Options.Count > 0 && _model.OwnerId is null && _model.IsActive;
        if (_ownerMissing)
        {
            return;
        }
        // An existing Id sends a PUT to that warehouse's URL, otherwise a POST creates one and its
        // CreatedResponse is discarded; TryAsync's result decides whether the dialog closes.
        var saved = _editingId is { } id
            ? await TryAsync(() => Api.PutAsync($"api/inventory/warehouses/{id}", _model), "Common.Saved")
            : await TryAsync(async () =>
            {
                _ = await Api.PostAsync<CreatedResponse>("api/inventory/warehouses", _model);
            }, "Common.Saved");

        // On success the dialog closes and the list is reloaded, so the grid shows what the server
        // now holds.
        if (saved)
        {
            _dialogOpen = false;
            await LoadAsync();
        }
    }
}
