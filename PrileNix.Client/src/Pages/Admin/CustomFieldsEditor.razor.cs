/*
 * Shows an admin list of the custom fields for one entity type and a modal dialog that creates or
 * edits one field. The parent supplies `EntityKey` and `Fields`. Rows get badges for plugin
 * ownership, a disabled plugin and a type conflict, and inactive rows are greyed. `Open` copies
 * the chosen field, or defaults for a new one, into private drafts (`_model`, `_labels`,
 * `_options`), and the dialog inputs edit those drafts in place. `SaveAsync` folds the drafts into
 * the request and posts or puts it, depending on whether a field was being edited. On success it
 * closes the dialog and raises `OnChanged` so the parent can supply fresh `Fields`.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// "Manage fields" of one entity type: the built-in ones, the plugin-declared ones (badged),
/// the inactive ones greyed out. Fields are created and edited in a dialog.
/// </summary>
public class CustomFieldsEditor : PluginComponentBase
{
    /// <summary>
    /// Inserted into both API routes in SaveAsync, so it must be set before Save is clicked.
    /// </summary>
    [Parameter, EditorRequired] public string EntityKey { get; set; } = "";
    /// <summary>
    /// Handed straight to the list and never changed here; a saved change shows up only when the
    /// parent reacts to OnChanged and passes a new list.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<CustomFieldDto> Fields { get; set; } = [];
    /// <summary>
    /// Raised only after a successful save, never on cancel or on a failed request.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// One list action, Edit, which opens the dialog on the clicked row.
    /// </summary>
    private readonly IReadOnlyList<ListAction<CustomFieldDto>> _actions;
    private List<SelectOption<CustomFieldType>> _types = [];
    /// <summary>
    /// The actions are built in the constructor because a field initializer cannot refer to the
    /// instance method Open.
    /// </summary>
    public CustomFieldsEditor()
    {
        _actions = new[]
        {
            SimpleListActions.Edit<CustomFieldDto>("custom-fields.edit", f => Open(f))
        };
    }

    /// <summary>
    /// Null means the dialog is creating a field. Otherwise it is the row being edited, whose Id
    /// goes into the PUT route and which locks key, type and dictionary.
    /// </summary>
    private CustomFieldDto? _editing;
    /// <summary>
    /// True only when editing a plugin-owned field. It disables Required, Active, option values and
    /// adding or deleting options, while all labels stay editable. A new field is never Owned.
    /// </summary>
    private bool Owned => _editing?.OwnerPlugin is not null;
    /// <summary>
    /// Replaced on every Open and bound directly by the dialog inputs; Labels and Options are
    /// filled in only at save time.
    /// </summary>
    private SaveCustomFieldRequest _model = new();
    /// <summary>
    /// Per-language label drafts, read and written through Values[language] for each entry of
    /// SupportedCultures.All.
    /// </summary>
    private LanguageTexts _labels = new();
    /// <summary>
    /// Drafts of the select options. The row handlers capture each OptionDraft instance, so removal
    /// works by reference and two blank rows remain distinct.
    /// </summary>
    private List<OptionDraft> _options = [];
    /// <summary>
    /// Drives the dialog's Visible. It is set by Open and cleared by Cancel, by a successful save
    /// and by the dialog's own VisibleChanged.
    /// </summary>
    private bool _open;

    private List<SelectOption<string>> _dictionaries = [];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Options for the type drop-down, built once.
        _types = EnumOptions<CustomFieldType>();
        // Each dictionary name is paired with the text under "CustomFields.Dictionary." plus the
        // name; the type column uses the same key pattern for its suffix.
        _dictionaries = DictionaryNames.ForCustomFields
            .Select(d => new SelectOption<string>(d, L["CustomFields.Dictionary." + d])).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tree is built by hand. Each sequence number is a fixed constant per source position
        // so the renderer can diff successive renders.
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "app-message");
        builder.AddContent(2, (string)L["CustomFields.InactiveHint"]);
        builder.CloseElement();

        builder.OpenComponent<SimpleList<CustomFieldDto>>(3);
        builder.AddComponentParameter(4, "Items", Fields);
        // Search text joins the key and the displayed label, so a search matches either one.
        builder.AddComponentParameter(5, "SearchText",
            new Func<CustomFieldDto, string>(f => f.Key + " " + FormText.Pick(L, f.Labels, null, f.Key)));
        builder.AddComponentParameter(6, "Actions", _actions);
        // Rows whose IsActive is false are flagged as inactive.
        builder.AddComponentParameter(7, "Inactive", new Func<CustomFieldDto, bool>(f => !f.IsActive));
        // The ribbon's New action opens the dialog with no field, which resets the drafts to
        // defaults.
        builder.AddComponentParameter(8, "RibbonActions",
            new[] { RibbonAction.Create("custom-fields.new", "CustomFields.New", () => Open(null)) });
        builder.AddAttribute(9, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();

        // The dialog is always part of the tree; whether it shows depends only on _open.
        builder.OpenComponent<Syncfusion.Blazor.Popups.SfDialog>(10);
        builder.AddComponentParameter(11, "IsModal", true);
        builder.AddComponentParameter(12, "Width", "600px");
        builder.AddComponentParameter(13, "ShowCloseIcon", true);
        builder.AddComponentParameter(14, "Visible", _open);
        // Copies visibility back when the dialog closes itself, for example through the close
        // icon, so a later render does not pass a stale true.
        builder.AddComponentParameter(15, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => { _open = v; }));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderDialog);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(0);
        builder.AddComponentParameter(1, "HeaderText", (string)L["CustomFields.Key"]);
        builder.AddComponentParameter(2, "Width", "190");
        // Column templates receive the row as object and cast it back to CustomFieldDto.
        builder.AddAttribute(3, "Template", new RenderFragment<object>(context => b => RenderKeyCell(b, (CustomFieldDto)context)));
        builder.CloseComponent();

        builder.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(4);
        builder.AddComponentParameter(5, "HeaderText", (string)L["Views.LabelOverride"]);
        builder.AddAttribute(6, "Template", new RenderFragment<object>(context => b =>
        {
            var field = (CustomFieldDto)context;
            // Same Pick call as the search text, so what is searched is what is shown.
            b.AddContent(0, FormText.Pick(L, field.Labels, null, field.Key));
        }));
        builder.CloseComponent();

        builder.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(7);
        builder.AddComponentParameter(8, "HeaderText", (string)L["CustomFields.Type"]);
        builder.AddComponentParameter(9, "Width", "160");
        builder.AddAttribute(10, "Template", new RenderFragment<object>(context => b =>
        {
            var field = (CustomFieldDto)context;
            // Localized type name, followed by ": " and the localized dictionary name only when
            // Dictionary is set; otherwise an empty string is added.
            b.AddContent(0, L.Enum(field.Type));
            var dictionary = field.Dictionary;
            b.AddContent(1, dictionary is not null ? ": " + (string)L["CustomFields.Dictionary." + dictionary] : "");
        }));
        builder.CloseComponent();

        builder.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(11);
        builder.AddComponentParameter(12, "Field", "Required");
        builder.AddComponentParameter(13, "HeaderText", (string)L["CustomFields.Required"]);
        builder.AddComponentParameter(14, "Width", "110");
        builder.AddAttribute(15, "Template", new RenderFragment<object>(context => b =>
        {
            b.OpenComponent<YesNoBadge>(0);
            b.AddComponentParameter(1, "Value", ((CustomFieldDto)context).Required);
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(16);
        builder.AddComponentParameter(17, "Field", "IsActive");
        builder.AddComponentParameter(18, "HeaderText", (string)L["CustomFields.Active"]);
        builder.AddComponentParameter(19, "Width", "100");
        builder.AddAttribute(20, "Template", new RenderFragment<object>(context => b =>
        {
            b.OpenComponent<YesNoBadge>(0);
            b.AddComponentParameter(1, "Value", ((CustomFieldDto)context).IsActive);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the key followed by up to three independent badges: owner plugin, plugin switched
    /// off, and type conflict. Any combination can appear.
    /// </summary>
    private void RenderKeyCell(RenderTreeBuilder builder, CustomFieldDto field)
    {
        builder.AddContent(0, field.Key);

        var owner = field.OwnerPlugin;
        if (owner is not null)
        {
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "class", "app-badge");
            builder.AddAttribute(3, "title", (string)L["CustomFields.OwnedHint"]);
            // The owner plugin name is passed as the format argument of the localized text.
            builder.AddContent(4, (string)L["CustomFields.Owner", owner]);
            builder.CloseElement();
        }

        if (field.PluginOff)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "app-badge app-badge-warning");
            builder.AddAttribute(7, "title", (string)L["CustomFields.PluginOffHint"]);
            builder.AddContent(8, (string)L["CustomFields.PluginOff"]);
            builder.CloseElement();
        }

        // The property pattern matches only a non-null ConflictType and binds it, so its localized
        // name can fill the hint.
        if (field.ConflictType is { } conflict)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "app-badge app-badge-danger");
            builder.AddAttribute(11, "title", (string)L["CustomFields.ConflictHint", L.Enum(conflict)]);
            builder.AddContent(12, (string)L["CustomFields.Conflict"]);
            builder.CloseElement();
        }
    }

    private void RenderDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Syncfusion.Blazor.Popups.DialogTemplates>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(b =>
            b.AddContent(0, _editing is null ? (string)L["CustomFields.New"] : (string)L["CustomFields.Edit"])));
        builder.AddAttribute(2, "Content", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(3, "FooterTemplate", (RenderFragment)RenderDialogFooter);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        // The hint names the owner plugin; the null-forgiving operators rest on Owned, which
        // already proved both values non-null.
        if (Owned)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, (string)L["CustomFields.OwnedEditHint", _editing!.OwnerPlugin!]);
            builder.CloseElement();
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-form-columns");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-field");
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "app-label");
        builder.AddContent(9, (string)L["CustomFields.Key"]);
        builder.AddContent(10, " *");
        builder.CloseElement();
        builder.OpenComponent<SfTextBox>(11);
        // Key, type and dictionary are editable only while creating; an existing field keeps them.
        builder.AddComponentParameter(12, "Enabled", _editing is null);
        builder.AddComponentParameter(13, "Value", _model.Key);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _model.Key = v; }));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => _model.Key));
        builder.CloseComponent();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "app-message");
        builder.AddContent(18, (string)L["CustomFields.KeyHint"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "app-field");
        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "app-label");
        builder.AddContent(23, (string)L["CustomFields.Type"]);
        builder.CloseElement();
        builder.OpenComponent<EnumDropDown<CustomFieldType>>(24);
        builder.AddComponentParameter(25, "Options", _types);
        builder.AddComponentParameter(26, "Enabled", _editing is null);
        builder.AddComponentParameter(27, "Value", _model.Type);
        builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<CustomFieldType>(this, v => { _model.Type = v; }));
        builder.CloseComponent();
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "app-message");
        builder.AddContent(31, (string)L["CustomFields.TypeHint"]);
        builder.CloseElement();
        builder.CloseElement();

        // The dictionary picker appears only for the Dictionary type. Switching the type away
        // hides it, but the chosen value stays in _model.Dictionary and is sent on save.
        if (_model.Type == CustomFieldType.Dictionary)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "app-field");
            builder.OpenElement(34, "label");
            builder.AddAttribute(35, "class", "app-label");
            builder.AddContent(36, (string)L["CustomFields.Dictionary"]);
            builder.AddContent(37, " *");
            builder.CloseElement();
            builder.OpenComponent<Syncfusion.Blazor.DropDowns.SfDropDownList<string, SelectOption<string>>>(38);
            builder.AddComponentParameter(39, "DataSource", _dictionaries);
            builder.AddComponentParameter(40, "Enabled", _editing is null);
            builder.AddComponentParameter(41, "Value", _model.Dictionary);
            builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _model.Dictionary = v; }));
            builder.AddComponentParameter(43, "ValueExpression", (Expression<Func<string?>>)(() => _model.Dictionary));
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(b =>
            {
                // Maps the drop-down's value and text onto the Value and Text properties of
                // SelectOption.
                b.OpenComponent<Syncfusion.Blazor.DropDowns.DropDownListFieldSettings>(0);
                b.AddComponentParameter(1, "Value", "Value");
                b.AddComponentParameter(2, "Text", "Text");
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // One label input per supported culture. Sequence numbers repeat across iterations, and
        // each lambda captures that iteration's own language variable.
        foreach (var language in SupportedCultures.All)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "app-field");
            builder.OpenElement(47, "label");
            builder.AddAttribute(48, "class", "app-label");
            builder.AddContent(49, (string)L["CustomFields.Label"]);
            builder.AddContent(50, " (");
            builder.AddContent(51, language);
            builder.AddContent(52, ")");
            builder.CloseElement();
            builder.OpenComponent<SfTextBox>(53);
            builder.AddComponentParameter(54, "Value", _labels.Values[language]);
            builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _labels.Values[language] = v; }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(58);
        builder.AddComponentParameter(59, "Label", (string)L["CustomFields.Required"]);
        builder.AddComponentParameter(60, "Disabled", Owned);
        builder.AddComponentParameter(61, "Checked", _model.Required);
        builder.AddComponentParameter(62, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => { _model.Required = v; }));
        builder.AddComponentParameter(63, "CheckedExpression", (Expression<Func<bool>>)(() => _model.Required));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(66);
        builder.AddComponentParameter(67, "Label", (string)L["CustomFields.Active"]);
        builder.AddComponentParameter(68, "Disabled", Owned);
        builder.AddComponentParameter(69, "Checked", _model.IsActive);
        builder.AddComponentParameter(70, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => { _model.IsActive = v; }));
        builder.AddComponentParameter(71, "CheckedExpression", (Expression<Func<bool>>)(() => _model.IsActive));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The options table appears only for the Select type. _options keeps its contents when the
        // type changes, and SaveAsync sends them either way.
        if (_model.Type == CustomFieldType.Select)
        {
            builder.OpenElement(72, "fieldset");
            builder.AddAttribute(73, "class", "app-fieldset");
            builder.OpenElement(74, "legend");
            builder.AddContent(75, (string)L["CustomFields.Options"]);
            builder.CloseElement();

            builder.OpenElement(76, "table");
            builder.AddAttribute(77, "class", "app-lines");
            builder.OpenElement(78, "thead");
            builder.OpenElement(79, "tr");
            builder.OpenElement(80, "th");
            builder.AddContent(81, (string)L["CustomFields.OptionValue"]);
            builder.CloseElement();
            foreach (var culture in SupportedCultures.All)
            {
                builder.OpenElement(82, "th");
                builder.AddContent(83, culture);
                builder.CloseElement();
            }
            // Empty header over the column holding the delete buttons.
            builder.AddMarkupContent(84, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(85, "tbody");
            // The delete and add handlers run later on click, not during this loop, so _options is
            // never changed while it is being enumerated.
            foreach (var option in _options)
            {
                builder.OpenElement(86, "tr");
                builder.OpenElement(87, "td");
                builder.OpenComponent<SfTextBox>(88);
                builder.AddComponentParameter(89, "Enabled", !Owned);
                builder.AddComponentParameter(90, "Value", option.Value);
                builder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { option.Value = v; }));
                builder.AddComponentParameter(92, "ValueExpression", (Expression<Func<string?>>)(() => option.Value));
                builder.CloseComponent();
                builder.CloseElement();

                foreach (var language in SupportedCultures.All)
                {
                    builder.OpenElement(93, "td");
                    builder.OpenComponent<SfTextBox>(94);
                    builder.AddComponentParameter(95, "Value", option.Labels.Values[language]);
                    builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { option.Labels.Values[language] = v; }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.OpenElement(97, "td");
                builder.OpenComponent<SfButton>(98);
                builder.AddComponentParameter(99, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(100, "Disabled", Owned);
                // Removes this row's own draft by reference; the next render drops the row.
                builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _options.Remove(option); }));
                builder.AddAttribute(102, "ChildContent", (RenderFragment)(b => b.AddContent(0, (string)L["Common.Delete"])));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<SfButton>(103);
            builder.AddComponentParameter(104, "CssClass", "e-small");
            builder.AddComponentParameter(105, "Disabled", Owned);
            // A new row starts with a null value, which SaveAsync turns into an empty string
            // unless the user types one.
            builder.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _options.Add(new OptionDraft()); }));
            builder.AddAttribute(107, "ChildContent", (RenderFragment)(b => b.AddContent(0, (string)L["CustomFields.AddOption"])));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    private void RenderDialogFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfButton>(0);
        builder.AddComponentParameter(1, "CssClass", "e-primary");
        // Save sends the request. Cancel only hides the dialog, and the drafts stay until the next
        // Open overwrites them.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, (string)L["Common.Save"])));
        builder.CloseComponent();

        builder.OpenComponent<SfButton>(4);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, (string)L["Common.Cancel"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Resets every draft from the given field. For null the defaults are: empty key, Text type,
    /// not required, active and no dictionary. _open is set last, once the drafts are ready for the
    /// dialog's render.
    /// </summary>
    private void Open(CustomFieldDto? field)
    {
        _editing = field;
        _model = new SaveCustomFieldRequest
        {
            Key = field?.Key ?? "",
            Type = field?.Type ?? CustomFieldType.Text,
            Required = field?.Required ?? false,
            IsActive = field?.IsActive ?? true,
            Dictionary = field?.Dictionary
        };
        // For a new field the labels come from null labels.
        _labels = LanguageTexts.From(field?.Labels);
        // Each option is copied into a fresh OptionDraft, so edits in the dialog never touch the
        // DTO held by Fields.
        _options = (field?.Options ?? [])
            .Select(o => new OptionDraft { Value = o.Value, Labels = LanguageTexts.From(o.Labels) }).ToList();
        _open = true;
    }

    private async Task SaveAsync()
    {
        // An empty dictionary replaces a null label result, so the request never carries null
        // Labels. Option labels, by contrast, are passed on as ToLabels returns them.
        _model.Labels = _labels.ToLabels() ?? new Dictionary<string, string>();
        // Options are rebuilt from the drafts on every save; a null value becomes "" and the
        // middle argument is always null.
        _model.Options = _options.Select(o => new FormOptionDto(o.Value ?? "", null, o.Labels.ToLabels())).ToList();
        // A new field is POSTed to api/admin/custom-fields/{EntityKey}. An edit is PUT to the same
        // path plus the field Id, e.g. key "order" and Id 7 give api/admin/custom-fields/order/7.
        var ok = _editing is null
            ? await TryAsync(() => Api.PostAsync<CustomFieldDto>($"api/admin/custom-fields/{EntityKey}", _model), "CustomFields.Saved")
            : await TryAsync(() => Api.PutAsync($"api/admin/custom-fields/{EntityKey}/{_editing.Id}", _model), "CustomFields.Saved");
        // On failure the dialog stays open with the drafts intact, so the user can correct and
        // retry; OnChanged is not raised.
        if (ok) { _open = false; await OnChanged.InvokeAsync(); }
    }

    /// <summary>
    /// Mutable draft of one select option. Labels is init-only, so the LanguageTexts instance bound
    /// by the row inputs is never replaced.
    /// </summary>
    private sealed class OptionDraft
    {
        public string? Value { get; set; }
        public LanguageTexts Labels { get; init; } = new();
    }
}
