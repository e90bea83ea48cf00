/*
 * Renders the filter panel of a list and reports every change of its conditions to the parent
 * through OnChanged. On each parameter set, the requested field paths are turned into editor
 * descriptors, and the incoming State is copied into a local working list; this copy is made only
 * when Schema, Fields or State arrive as new references, so local edits survive re-renders with
 * the same objects. Every editor funnels through UpdateAsync, which creates or mutates the
 * condition for a path, drops empty conditions and sends a fresh list to OnChanged. Saved filter
 * sets are read, written and deleted under api/lists/{ListKey}/filter-sets, and each successful
 * write is followed by a reload of the sets. Panel position lives in Appearance; the component
 * subscribes to its Changed event in OnInitialized and unsubscribes in Dispose.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Lists;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.SplitButtons;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// Панель фильтра реестра: поля условий и наборы фильтров. Отдаёт изменённые условия
/// через OnChanged; закрепляется сбоку или сверху.
/// </summary>
public class ListFilterPanel : PluginComponentBase
{

    /// <summary>Схема реестра: условия и опции полей.</summary>
    [Parameter, EditorRequired] public ListSchemaDto Schema { get; set; } = null!;

    /// <summary>Состояние реестра — наборы и условия.</summary>
    [Parameter, EditorRequired] public ListPanelState State { get; set; } = null!;

    /// <summary>Сменить условия — перечитать реестр.</summary>
    [Parameter] public EventCallback<IReadOnlyList<ListPanelValue>> OnChanged { get; set; }

    /// <summary>Ключ реестра в адресах API.</summary>
    [Parameter, EditorRequired] public string ListKey { get; set; } = "";

    /// <summary>Пути полей, которые показывает панель.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<string> Fields { get; set; } = [];

    /// <summary>
    /// Source of the panel position; its Changed event makes the panel re-render and MoveAsync
    /// writes the new position back to it.
    /// </summary>
    [Inject] private IListAppearance Appearance { get; set; } = null!;

    /// <summary>
    /// Editor descriptors in the order of Fields; paths that Describe cannot resolve yield null and
    /// are dropped by OfType, so they get no editor.
    /// </summary>
    private List<PanelField> _fields = [];
    /// <summary>
    /// Working copy of the conditions; after every UpdateAsync it holds no entry whose IsEmpty is
    /// true.
    /// </summary>
    private List<ListPanelValue> _values = [];
    /// <summary>
    /// Paths whose period drop-down shows the custom choice before a full range is stored;
    /// case-insensitive to match the path comparisons in ValueOf and UpdateAsync.
    /// </summary>
    private readonly HashSet<string> _custom = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the dates picked for a custom period while only one end is set, keyed by path.
    /// </summary>
    private readonly Dictionary<string, (DateTime? from, DateTime? to)> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Option lists for the period and flag drop-downs, rebuilt from L on every parameter set; the
    /// empty value "" always stands for no condition.
    /// </summary>
    private List<SetOption> _periods = [];
    private List<SetOption> _flags = [];
    /// <summary>
    /// Sentinel shown in the period drop-down only; SetPeriodAsync intercepts it, so it is never
    /// written into a Period.
    /// </summary>
    private const string CustomPeriod = "$custom";

    /// <summary>
    /// Filter sets as last received, either from State.Sets or from ReloadAsync after a write.
    /// </summary>
    private ListFilterSetsResponse? _sets;
    /// <summary>
    /// Selected set; null means no set, which the set drop-down shows as the "" option.
    /// </summary>
    private Guid? _setId;
    private bool _collapsed;
    /// <summary>
    /// Visibility of the save-as and delete dialogs, plus the save-as form values reset by the
    /// "save-as" menu action.
    /// </summary>
    private bool _saveOpen, _saveCompany, _deleteOpen;
    private string _saveName = "";

    /// <summary>
    /// Last Schema, Fields and State references seen, used for reference-equality change detection
    /// in OnParametersSet.
    /// </summary>
    private ListPanelState? _applied;
    private ListSchemaDto? _appliedSchema;
    private IReadOnlyList<string>? _appliedFields;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Paired with the removal in Dispose; without it a position change made elsewhere would
        // not re-render this panel.
        Appearance.Changed += OnAppearanceChanged;
    }

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so StateHasChanged is
    /// dispatched through InvokeAsync; the returned task is discarded.
    /// </summary>
    private void OnAppearanceChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing stops Appearance from calling into this component after disposal.
            Appearance.Changed -= OnAppearanceChanged;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Any position other than Side renders and behaves as the top layout.
    /// </summary>
    private bool Side => Appearance.PanelPosition == ListPanelPosition.Side;

    protected override void OnParametersSet()
    {
        // Period choices: "" for any period, then each relative period from Periods.Relative with
        // its localized label, then the custom sentinel last.
        _periods =
        [
            new("", L["Lists.Panel.Any"]),
            .. PrileNix.Contracts.Settings.Periods.Relative.Select(p => new SetOption(p, L[PrileNix.Contracts.Settings.Periods.LabelKey(p)])),
            new(CustomPeriod, L["Period.custom"]),
        ];
        _flags =
        [
            new("", L["Lists.Panel.Any"]),
            new("true", L["Common.Yes"]),
            new("false", L["Common.No"]),
        ];

        // Descriptors are rebuilt only when Schema or Fields is a new object; a Schema mutated in
        // place under the same reference keeps the old descriptors and their captured closures.
        if (!ReferenceEquals(_appliedSchema, Schema) || !ReferenceEquals(_appliedFields, Fields))
        {
            _appliedSchema = Schema;
            _appliedFields = Fields;
            _fields = Fields.Select(Describe).OfType<PanelField>().ToList();
        }

        // The same State reference means the parent is re-rendering with the state already
        // applied, so local edits, custom marks and half-picked ranges are kept. For example,
        // after an edit fires OnChanged and the parent re-renders passing the same State, _values
        // stays as edited; the parent must pass a new State instance to reset the panel.
        if (ReferenceEquals(_applied, State))
        {
            return;
        }
        _applied = State;
        _sets = State.Sets;
        _setId = State.SetId;
        // A new list, so adding or removing entries here does not change State.Values itself.
        _values = [.. State.Values];
        // Custom marks and pending dates belong to the previous state and would otherwise show
        // stale editors.
        _custom.Clear();
        _pending.Clear();
    }

    /// <summary>
    /// Hand-built render tree; each sequence number is a fixed constant tied to its source
    /// position, which the Blazor diff relies on, so numbers must not be reused for different
    /// positions when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "app-filter-panel app-filter-panel-" + (Side ? "side" : "top") + (_collapsed ? " app-filter-panel-collapsed" : ""));
        builder.AddAttribute(2, "aria-label", L["Lists.Panel"].Value);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-filter-panel-head");

        builder.OpenComponent<SfButton>(5);
        builder.AddComponentParameter(6, "CssClass", "e-flat e-small app-filter-panel-toggle");
        builder.AddComponentParameter(7, "IconCss", "e-icons " + (_collapsed ? "e-chevron-right" : "e-chevron-down"));
        // Passed as the lowercase string "true" or "false", not as a bool.
        builder.AddComponentParameter(8, "aria-expanded", (!_collapsed).ToString().ToLowerInvariant());
        // Collapsing is purely local UI state and triggers no OnChanged.
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _collapsed = !_collapsed));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(11, L["Lists.Panel"].Value);
            // Shows the count of non-empty conditions; for example, with two active conditions the
            // button text gets " (2)" appended, and with none nothing is appended.
            content.AddContent(12, ActiveCount > 0 ? $" ({ActiveCount})" : "");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n        ");

        // Set chooser; its options come from SetOptions, and its "" value maps back to no set in
        // ChooseSetAsync.
        builder.OpenComponent<SfDropDownList<string, SetOption>>(14);
        builder.AddComponentParameter(15, "DataSource", SetOptions());
        builder.AddComponentParameter(16, "Value", _setId?.ToString() ?? "");
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, v => ChooseSetAsync(v)));
        builder.AddComponentParameter(18, "Placeholder", L["Lists.Panel.Sets"].Value);
        builder.AddComponentParameter(19, "Width", "210px");
        builder.AddComponentParameter(20, "PopupWidth", "280px");
        builder.AddComponentParameter(21, "CssClass", "app-filter-panel-sets");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DropDownListFieldSettings>(23);
            content.AddComponentParameter(24, "Value", "Value");
            content.AddComponentParameter(25, "Text", "Text");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\n        ");

        builder.OpenComponent<SfDropDownButton>(27);
        builder.AddComponentParameter(28, "CssClass", "e-flat e-small");
        builder.AddComponentParameter(29, "IconCss", "e-icons e-more-vertical-1");
        builder.AddComponentParameter(30, "Content", L["Lists.Panel.SetActions"].Value);
        builder.AddComponentParameter(31, "aria-label", L["Lists.Panel.SetActions"].Value);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<DropDownButtonEvents>(33);
            // Every menu item below is dispatched by its Id in SetActionAsync.
            menu.AddComponentParameter(34, "ItemSelected", EventCallback.Factory.Create<Syncfusion.Blazor.SplitButtons.MenuEventArgs>(this, SetActionAsync));
            menu.CloseComponent();
            menu.AddMarkupContent(35, "\n            ");
            menu.OpenComponent<DropDownMenuItems>(36);
            menu.AddAttribute(37, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<DropDownMenuItem>(38);
                items.AddComponentParameter(39, "Id", "save");
                items.AddComponentParameter(40, "Text", L["Lists.Panel.Save"].Value);
                // Overwriting is allowed only when a set is selected and MayChange allows it,
                // meaning a company set needs CanSetCompany.
                items.AddComponentParameter(41, "Disabled", Current is not { } saved || !MayChange(saved));
                items.CloseComponent();
                items.AddMarkupContent(42, "\n                ");

                items.OpenComponent<DropDownMenuItem>(43);
                items.AddComponentParameter(44, "Id", "save-as");
                items.AddComponentParameter(45, "Text", L["Lists.Panel.SaveAs"].Value);
                items.CloseComponent();
                items.AddMarkupContent(46, "\n                ");

                items.OpenComponent<DropDownMenuItem>(47);
                items.AddComponentParameter(48, "Id", "default");
                items.AddComponentParameter(49, "Text", L["Lists.Panel.MakeDefault"].Value);
                // Making a default needs a selected set, because DefaultAsync receives _setId.
                items.AddComponentParameter(50, "Disabled", _setId is null);
                items.CloseComponent();
                items.AddMarkupContent(51, "\n                ");

                items.OpenComponent<DropDownMenuItem>(52);
                items.AddComponentParameter(53, "Id", "no-default");
                items.AddComponentParameter(54, "Text", L["Lists.Panel.NoDefault"].Value);
                // Clearing the personal default is enabled only while one exists in the loaded
                // sets.
                items.AddComponentParameter(55, "Disabled", _sets?.UserDefault is null);
                items.CloseComponent();

                // Company default actions appear only when the loaded sets report that the user
                // may set company defaults.
                if (_sets?.CanSetCompany == true)
                {
                    items.OpenComponent<DropDownMenuItem>(56);
                    items.AddComponentParameter(57, "Id", "company-default");
                    items.AddComponentParameter(58, "Text", L["Lists.Panel.MakeCompanyDefault"].Value);
                    // Only a selected company set can become the company default.
                    items.AddComponentParameter(59, "Disabled", Current is not { Company: true });
                    items.CloseComponent();
                    items.AddMarkupContent(60, "\n                    ");

                    items.OpenComponent<DropDownMenuItem>(61);
                    items.AddComponentParameter(62, "Id", "no-company-default");
                    items.AddComponentParameter(63, "Text", L["Lists.Panel.NoCompanyDefault"].Value);
                    items.AddComponentParameter(64, "Disabled", _sets?.CompanyDefault is null);
                    items.CloseComponent();
                }

                items.OpenComponent<DropDownMenuItem>(65);
                items.AddComponentParameter(66, "Id", "delete");
                items.AddComponentParameter(67, "Text", L["Lists.Panel.Delete"].Value);
                // Deletion follows the same rule as overwriting in the save item above.
                items.AddComponentParameter(68, "Disabled", Current is not { } removed || !MayChange(removed));
                items.CloseComponent();
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(69, "\n        ");

        builder.OpenComponent<SfButton>(70);
        builder.AddComponentParameter(71, "CssClass", "e-flat e-small");
        builder.AddComponentParameter(72, "IconCss", "e-icons e-filter-clear");
        // Clear stays enabled while either a condition is active or a set is selected, since
        // ClearAsync resets both.
        builder.AddComponentParameter(73, "Disabled", ActiveCount == 0 && _setId is null);
        builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(76, L["Lists.Panel.Clear"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(77, "\n        ");

        // The button is labelled with the position it moves to, the opposite of the current one.
        var placeKey = Side ? "Lists.Panel.ToTop" : "Lists.Panel.ToSide";
        builder.OpenComponent<SfButton>(78);
        builder.AddComponentParameter(79, "CssClass", "e-flat e-small app-filter-panel-place");
        builder.AddComponentParameter(80, "IconCss", "e-icons " + (Side ? "e-layout" : "e-sidebar"));
        builder.AddComponentParameter(81, "title", L[placeKey].Value);
        builder.AddComponentParameter(82, "aria-label", L[placeKey].Value);
        builder.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MoveAsync));
        builder.CloseComponent();
        builder.CloseElement();

        // Collapsed panels show only a one-line summary, and only when at least one condition is
        // active.
        if (_collapsed)
        {
            if (ActiveCount > 0)
            {
                builder.OpenElement(84, "p");
                builder.AddAttribute(85, "class", "app-filter-panel-summary");
                builder.AddContent(86, Summary());
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "app-filter-panel-fields");
            // Each field's container is keyed by its path, so Blazor keeps each editor with its
            // own field when the field list changes.
            foreach (var field in _fields)
            {
                // For a path without a condition this is a blank value not added to _values, so
                // editors render empty until UpdateAsync stores something.
                var value = ValueOf(field.Path);
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "app-filter-panel-field");
                builder.SetKey(field.Path);
                builder.OpenElement(91, "label");
                builder.AddAttribute(92, "class", "app-label");
                builder.AddContent(93, field.Label);
                builder.CloseElement();

                switch (field.Kind)
                {
                    case FieldKind.Date:
                        // Custom mode is shown either because the user picked the custom choice or
                        // because the stored period is not one of the relative periods.
                        var custom = IsCustom(field.Path, value);
                        builder.OpenComponent<SfDropDownList<string, SetOption>>(94);
                        builder.AddComponentParameter(95, "DataSource", _periods);
                        builder.AddComponentParameter(96, "Value", custom ? CustomPeriod : value.Period ?? "");
                        // The foreach variable is fresh on each iteration, so every callback
                        // captures its own field path.
                        builder.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetPeriodAsync(field.Path, v)));
                        builder.AddComponentParameter(98, "Width", "100%");
                        builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<DropDownListFieldSettings>(100);
                            content.AddComponentParameter(101, "Value", "Value");
                            content.AddComponentParameter(102, "Text", "Text");
                            content.CloseComponent();
                        }));
                        builder.CloseComponent();
                        if (custom)
                        {
                            // Pending dates take precedence over parsing the stored period, so a
                            // range with only one end picked still shows that end instead of the
                            // old stored range.
                            var (from, to) = _pending.TryGetValue(field.Path, out var pending) ? pending : Range(value.Period);
                            builder.OpenElement(103, "div");
                            builder.AddAttribute(104, "class", "app-filter-panel-range");
                            builder.OpenComponent<SfDatePicker<DateTime?>>(105);
                            builder.AddComponentParameter(106, "Value", from);
                            // Each picker sends its new date together with the other end as
                            // captured at render time; SetRangeAsync then decides whether the
                            // range is complete.
                            builder.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetRangeAsync(field.Path, v, to)));
                            builder.AddComponentParameter(108, "Placeholder", L["Lists.Panel.From"].Value);
                            builder.CloseComponent();
                            builder.AddMarkupContent(109, "\n                                    ");
                            builder.OpenComponent<SfDatePicker<DateTime?>>(110);
                            builder.AddComponentParameter(111, "Value", to);
                            builder.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetRangeAsync(field.Path, from, v)));
                            builder.AddComponentParameter(113, "Placeholder", L["Lists.Panel.To"].Value);
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        break;

                    case FieldKind.Number:
                        builder.OpenElement(114, "div");
                        builder.AddAttribute(115, "class", "app-filter-panel-range");
                        builder.OpenComponent<SfNumericTextBox<decimal?>>(116);
                        // Bounds are stored as invariant-culture strings; Number turns them back
                        // into decimals, and unparseable text shows as an empty box.
                        builder.AddComponentParameter(117, "Value", Number(value.From));
                        builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => SetNumberAsync(field.Path, v, true)));
                        builder.AddComponentParameter(119, "ShowSpinButton", false);
                        builder.AddComponentParameter(120, "Placeholder", L["Lists.Panel.From"].Value);
                        builder.CloseComponent();
                        builder.AddMarkupContent(121, "\n                                ");
                        builder.OpenComponent<SfNumericTextBox<decimal?>>(122);
                        builder.AddComponentParameter(123, "Value", Number(value.To));
                        builder.AddComponentParameter(124, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => SetNumberAsync(field.Path, v, false)));
                        builder.AddComponentParameter(125, "ShowSpinButton", false);
                        builder.AddComponentParameter(126, "Placeholder", L["Lists.Panel.To"].Value);
                        builder.CloseComponent();
                        builder.CloseElement();
                        break;

                    case FieldKind.Flag:
                        builder.OpenComponent<SfDropDownList<string, SetOption>>(127);
                        builder.AddComponentParameter(128, "DataSource", _flags);
                        // A stored bool maps to the "true" or "false" option, and no flag maps to
                        // "", the any option.
                        builder.AddComponentParameter(129, "Value", value.Flag is { } flag ? (flag ? "true" : "false") : "");
                        builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetFlagAsync(field.Path, v)));
                        builder.AddComponentParameter(131, "Width", "100%");
                        builder.AddAttribute(132, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<DropDownListFieldSettings>(133);
                            content.AddComponentParameter(134, "Value", "Value");
                            content.AddComponentParameter(135, "Text", "Text");
                            content.CloseComponent();
                        }));
                        builder.CloseComponent();
                        break;

                    case FieldKind.Choice:
                        builder.OpenComponent<PanelChoiceField>(136);
                        // Choice editor: options come either from the fixed list or, lazily, from
                        // the Load and Resolve delegates built in Describe.
                        builder.AddComponentParameter(137, "Value", value.Values?.ToArray());
                        builder.AddComponentParameter(138, "ValueChanged", EventCallback.Factory.Create<string[]>(this, v => SetValuesAsync(field.Path, v)));
                        builder.AddComponentParameter(139, "Fixed", field.Fixed);
                        builder.AddComponentParameter(140, "Load", field.Load);
                        builder.AddComponentParameter(141, "Resolve", field.Resolve);
                        builder.AddComponentParameter(142, "Placeholder", L["Lists.Panel.Any"].Value);
                        builder.CloseComponent();
                        break;

                    // Text is the fallback for every kind not handled above.
                    default:
                        builder.OpenComponent<SfTextBox>(143);
                        builder.AddComponentParameter(144, "Value", value.Text);
                        builder.AddComponentParameter(145, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetTextAsync(field.Path, v)));
                        builder.AddComponentParameter(146, "ShowClearButton", true);
                        builder.AddComponentParameter(147, "Placeholder", L["Lists.Panel.Contains"].Value);
                        builder.CloseComponent();
                        break;
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(148, "\n\n");

        // Save-as dialog; SaveAsync closes it only after a successful save.
        builder.OpenComponent<SfDialog>(149);
        builder.AddComponentParameter(150, "IsModal", true);
        builder.AddComponentParameter(151, "Width", "420px");
        builder.AddComponentParameter(152, "ShowCloseIcon", true);
        builder.AddComponentParameter(153, "Visible", _saveOpen);
        builder.AddComponentParameter(154, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _saveOpen = v));
        builder.AddAttribute(155, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(156);
            dialog.AddAttribute(157, "Header", (RenderFragment)(header =>
            {
                header.AddContent(158, L["Lists.Panel.SaveAs"].Value);
            }));
            dialog.AddAttribute(159, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(160, "div");
                content.AddAttribute(161, "class", "app-field");
                content.OpenElement(162, "label");
                content.AddAttribute(163, "class", "app-label");
                content.AddContent(164, L["Lists.Panel.Name"].Value);
                content.CloseElement();
                content.AddMarkupContent(165, "\n                ");
                content.OpenComponent<SfTextBox>(166);
                // Input updates _saveName as the user types, so the Save button's enabled state
                // follows keystrokes and does not wait for ValueChanged.
                content.AddComponentParameter(167, "Input", EventCallback.Factory.Create<InputEventArgs>(this, e => _saveName = e.Value));
                content.AddComponentParameter(168, "MaxLength", ListPanel.MaxSetName);
                content.AddComponentParameter(169, "Value", _saveName);
                content.AddComponentParameter(170, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _saveName = v));
                content.AddComponentParameter(171, "ValueExpression", (Expression<Func<string>>)(() => _saveName));
                content.CloseComponent();
                content.CloseElement();
                // The company sharing option is offered only to users allowed to set company
                // defaults; otherwise _saveCompany stays false as reset by the "save-as" action.
                if (_sets?.CanSetCompany == true)
                {
                    content.OpenComponent<SfCheckBox<bool>>(172);
                    content.AddComponentParameter(173, "Label", L["Lists.Panel.ShareCompany"].Value);
                    content.AddComponentParameter(174, "Checked", _saveCompany);
                    content.AddComponentParameter(175, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _saveCompany = v));
                    content.AddComponentParameter(176, "CheckedExpression", (Expression<Func<bool>>)(() => _saveCompany));
                    content.CloseComponent();
                }
            }));
            dialog.AddAttribute(177, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(178);
                footer.AddComponentParameter(179, "CssClass", "e-primary");
                // Blank or whitespace-only names cannot be saved; SaveAsync trims the name before
                // sending it.
                footer.AddComponentParameter(180, "Disabled", string.IsNullOrWhiteSpace(_saveName));
                // Passing null tells SaveAsync to create a new set rather than overwrite the
                // selected one.
                footer.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(null)));
                footer.AddAttribute(182, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(183, L["Common.Save"].Value);
                }));
                footer.CloseComponent();
                footer.AddMarkupContent(184, "\n            ");
                footer.OpenComponent<SfButton>(185);
                footer.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _saveOpen = false));
                footer.AddAttribute(187, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(188, L["Common.Cancel"].Value);
                }));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(189, "\n\n");

        builder.OpenComponent<SfDialog>(190);
        builder.AddComponentParameter(191, "IsModal", true);
        builder.AddComponentParameter(192, "Width", "420px");
        builder.AddComponentParameter(193, "ShowCloseIcon", true);
        builder.AddComponentParameter(194, "Visible", _deleteOpen);
        builder.AddComponentParameter(195, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _deleteOpen = v));
        builder.AddAttribute(196, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(197);
            dialog.AddAttribute(198, "Header", (RenderFragment)(header =>
            {
                header.AddContent(199, L["Lists.Panel.Delete"].Value);
            }));
            dialog.AddAttribute(200, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(201, "p");
                // The confirmation text is formatted with the name of the selected set, which
                // DeleteAsync will remove.
                content.AddContent(202, string.Format(System.Globalization.CultureInfo.CurrentCulture, L["Lists.Panel.DeleteConfirm"], Current?.Name));
                content.CloseElement();
            }));
            dialog.AddAttribute(203, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(204);
                footer.AddComponentParameter(205, "CssClass", "e-danger");
                footer.AddComponentParameter(206, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                footer.AddAttribute(207, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(208, L["Common.Yes"].Value);
                }));
                footer.CloseComponent();
                footer.AddMarkupContent(209, "\n            ");
                footer.OpenComponent<SfButton>(210);
                footer.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteOpen = false));
                footer.AddAttribute(212, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(213, L["Common.No"].Value);
                }));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Закрепить сбоку или сверху — настройка списка, она у Appearance.</summary>
    private async Task MoveAsync() => await TryAsync(() => Appearance.SetPanelAsync(Side ? ListPanelPosition.Top : ListPanelPosition.Side));

    /// <summary>
    /// Looks up the selected set among the loaded sets; it is null when nothing is selected or when
    /// the id is absent from _sets.
    /// </summary>
    private ListFilterSetDto? Current => _setId is { } id ? _sets?.Sets.FirstOrDefault(s => s.Id == id) : null;

    /// <summary>
    /// Counts only non-empty conditions, including those whose path has no editor in _fields.
    /// </summary>
    private int ActiveCount => _values.Count(v => !v.IsEmpty);

    /// <summary>
    /// Builds the set drop-down options: first the "" no-set option, then one option per set keyed
    /// by its Guid string, with a company marker on company sets and a star on the set equal to
    /// _sets.Default.
    /// </summary>
    private List<SetOption> SetOptions()
    {
        List<SetOption> options = [new("", L["Lists.Panel.NoSet"])];
        options.AddRange((_sets?.Sets ?? []).Select(s =>
            new SetOption(s.Id.ToString(), s.Name + (s.Company ? " · " + L["Lists.Panel.CompanySet"] : "") + (s.Id == _sets!.Default ? " ★" : ""))));
        return options;
    }

    /// <summary>
    /// Parses the drop-down value into a set id; "" or any non-Guid text becomes null, which means
    /// no set.
    /// </summary>
    private async Task ChooseSetAsync(string value)
    {
        Guid? next = Guid.TryParse(value, out var id) ? id : null;
        // Re-selecting the current set is a no-op, so an echoed drop-down value does not fire a
        // second OnChanged.
        if (_setId == next)
        {
            return;
        }
        _setId = next;
        _custom.Clear();
        _pending.Clear();
        // Set values are deep-copied, so later edits through UpdateAsync do not mutate the loaded
        // set; a set that cannot be found yields an empty list.
        _values = next is null ? [] : (_sets?.Sets.FirstOrDefault(s => s.Id == next)?.Values ?? []).Select(Copy).ToList();
        await OnChanged.InvokeAsync(_values.ToList());
    }

    /// <summary>
    /// Personal sets may always be changed; company sets only when CanSetCompany is true.
    /// </summary>
    private bool MayChange(ListFilterSetDto set) => !set.Company || _sets?.CanSetCompany == true;

    /// <summary>
    /// Values gets its own list so edits to the copy cannot reach the source list; the other
    /// members are strings, bools or nullable values.
    /// </summary>
    private static ListPanelValue Copy(ListPanelValue v)
        => new() { Path = v.Path, Period = v.Period, From = v.From, To = v.To, Values = v.Values?.ToList(), Text = v.Text, Flag = v.Flag };

    /// <summary>
    /// The when guards make "save" and "delete" do nothing when no set is selected, which matches
    /// their disabled menu items; unknown Ids are ignored.
    /// </summary>
    private async Task SetActionAsync(Syncfusion.Blazor.SplitButtons.MenuEventArgs args)
    {
        switch (args.Item.Id)
        {
            case "save" when Current is { } saved: await SaveAsync(saved); break;
            case "save-as":
                // Resets the form before opening so a previous name or sharing choice is not
                // carried over.
                _saveName = ""; _saveCompany = false; _saveOpen = true; break;
            case "default": await DefaultAsync(_setId, false); break;
            case "no-default": await DefaultAsync(null, false); break;
            case "company-default": await DefaultAsync(_setId, true); break;
            case "no-company-default": await DefaultAsync(null, true); break;
            case "delete" when Current is not null: _deleteOpen = true; break;
        }
    }

    /// <summary>
    /// A null argument creates a new set from the dialog's trimmed name and sharing flag; an
    /// existing set is overwritten with its own id, name and company flag. Both post the current
    /// _values.
    /// </summary>
    private async Task SaveAsync(ListFilterSetDto? existing)
    {
        var request = existing is null
            ? new SaveListFilterSetRequest(null, _saveName.Trim(), _saveCompany, _values)
            : new SaveListFilterSetRequest(existing.Id, existing.Name, existing.Company, _values);
        ListFilterSetDto? saved = null;
        // If the request fails, the method returns here, leaving the dialog open and the selection
        // unchanged.
        if (!await TryAsync(async () => saved = await Api.PostAsync<ListFilterSetDto>($"api/lists/{ListKey}/filter-sets", request), "Lists.Panel.Saved"))
        {
            return;
        }
        _saveOpen = false;
        // The saved set becomes the selection; a null response clears the selection.
        _setId = saved?.Id;
        // The conditions themselves did not change, so OnChanged is not fired; only the set list
        // is reloaded.
        await ReloadAsync();
    }

    private async Task DeleteAsync()
    {
        // Does nothing without a selected set; on a failed request the dialog stays open and the
        // selection is kept.
        if (_setId is not { } id || !await TryAsync(() => Api.DeleteAsync($"api/lists/{ListKey}/filter-sets/{id}"), "Lists.Panel.Deleted"))
        {
            return;
        }
        _deleteOpen = false;
        _setId = null;
        await ReloadAsync();
    }

    /// <summary>
    /// A null id clears the default, and company picks the company default instead of the personal
    /// one; sets are reloaded only after success.
    /// </summary>
    private async Task DefaultAsync(Guid? id, bool company)
    {
        if (await TryAsync(() => Api.PutAsync($"api/lists/{ListKey}/filter-sets/default", new SetListFilterDefaultRequest(id, company)), "Lists.Panel.DefaultSaved"))
        {
            await ReloadAsync();
        }
    }

    /// <summary>
    /// On failure the previous _sets is kept.
    /// </summary>
    private async Task ReloadAsync() => await TryAsync(async () => _sets = await Api.GetAsync<ListFilterSetsResponse>($"api/lists/{ListKey}/filter-sets"));

    /// <summary>
    /// Joins "label: description" pairs with "; " in field order for non-empty conditions;
    /// conditions whose path has no editor are omitted here even though ActiveCount counts them.
    /// </summary>
    private string Summary()
        => string.Join("; ", _fields.Select(f => (f, v: ValueOf(f.Path))).Where(x => !x.v.IsEmpty)
            .Select(x => x.f.Label + ": " + Describe(x.f, x.v)));

    /// <summary>
    /// Describes one condition in words by collecting parts in a fixed order (period, number range,
    /// choices, text, flag) and joining them with ", ".
    /// </summary>
    private string Describe(PanelField field, ListPanelValue value)
    {
        List<string> parts = [];
        // A relative period shows its label; a custom period shows both dates in short date format
        // joined by an en dash, and any other text is shown as stored.
        if (value.Period is { Length: > 0 } period)
        {
            if (PrileNix.Contracts.Settings.Periods.Relative.Contains(period))
            {
                parts.Add(L[PrileNix.Contracts.Settings.Periods.LabelKey(period)]);
            }
            else
            {
                var range = Range(period);
                parts.Add(range.from is { } f && range.to is { } t ? $"{f:d} – {t:d}" : period);
            }
        }
        if (value.From is not null || value.To is not null)
        {
            // An open bound is shown as "…"; for example, From "10" with no To gives "10 – …",
            // with the number formatted in the current culture.
            parts.Add((Number(value.From)?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "…") + " – "
                + (Number(value.To)?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "…"));
        }
        if (value.Values is { Count: > 0 } values)
        {
            // Fixed options show their text, falling back to the raw value; special filters with a
            // resolver show only a count, because their values are ids; all other choices show the
            // raw values.
            parts.Add(field.Fixed is { } fixedValues
                ? string.Join(", ", values.Select(v => fixedValues.FirstOrDefault(c => c.Value == v)?.Text ?? v))
                : field.Resolve is not null && ListPanel.IsSpecial(field.Path)
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture, L["Lists.Panel.Chosen"], values.Count)
                    : string.Join(", ", values));
        }
        if (value.Text is { Length: > 0 } text)
        {
            parts.Add("„" + text + "”");
        }
        if (value.Flag is { } flag)
        {
            parts.Add(L[flag ? "Common.Yes" : "Common.No"]);
        }
        return string.Join(", ", parts);
    }

    /// <summary>Значения на языке пользователя — по префиксу из схемы.</summary>
    private string Translate(ListFieldDto field, string value)
        => field.ValuePrefix is { } prefix ? L[prefix + value] : value;

    /// <summary>
    /// Builds the editor descriptor for one path; it returns null for an unknown special filter or
    /// a path without a schema field, and the caller drops such paths.
    /// </summary>
    private PanelField? Describe(string path)
    {
        if (ListPanel.IsSpecial(path))
        {
            // Special paths come from the schema's panel filters; their options are loaded from
            // the filter's own endpoint, searched by text and resolved by comma-joined ids.
            var filter = Schema.PanelFilters.FirstOrDefault(f => string.Equals(f.Key, path, StringComparison.OrdinalIgnoreCase));
            return filter is null ? null : new PanelField(
                filter.Key, L[filter.LabelKey], FieldKind.Choice, null,
                search => Api.GetAsync<IReadOnlyList<ListPanelChoice>>(
                    Endpoint(filter.OptionsEndpoint, "search", search)),
                ids => Api.GetAsync<IReadOnlyList<ListPanelChoice>>(Endpoint(filter.OptionsEndpoint, "ids", string.Join(',', ids))));
        }

        var field = Schema.FieldOf(path);
        if (field is null)
        {
            return null;
        }

        var label = Schema.HeaderOf(path, L);
        // Date, number and boolean fields get their dedicated editors before any value list is
        // considered.
        switch (field.Type)
        {
            case ListFieldType.Date:
                return new PanelField(path, label, FieldKind.Date);
            case ListFieldType.Number:
                return new PanelField(path, label, FieldKind.Number);
            case ListFieldType.Boolean:
                return new PanelField(path, label, FieldKind.Flag);
        }

        // A fixed value list in the schema becomes a static choice list with translated texts, and
        // no server lookup is made.
        if (field.Values is { Count: > 0 } fixedValues)
        {
            var options = fixedValues.Select(v => new ListPanelChoice(v, Translate(field, v))).ToList();
            return new PanelField(path, label, FieldKind.Choice, options);
        }
        // A field is offered as a server-backed choice when it is a dictionary, has a translation
        // prefix, has a dotted path, or is listed in PanelChoices; anything else falls back to
        // free text.
        bool letters = field.Type == ListFieldType.Dictionary || field.ValuePrefix is not null;
        if (!(letters || path.Contains('.', StringComparison.Ordinal) || Schema.PanelChoices.Contains(path, StringComparer.OrdinalIgnoreCase)))
        {
            return new PanelField(path, label, FieldKind.Text);
        }
        // Load asks the list's values endpoint, adding the search text only when it is not null,
        // and replaces each returned text with Translate of its value; Resolve makes no request
        // and builds choices from the ids alone.
        return new PanelField(
            path, label, FieldKind.Choice, null,
            async search => (await Api.GetAsync<IReadOnlyList<ListPanelChoice>>(
                $"api/lists/{ListKey}/values?path={Uri.EscapeDataString(path)}"
                + (search is null ? "" : "&search=" + Uri.EscapeDataString(search))))
                .Select(c => c with { Text = Translate(field, c.Value) }).ToList(),
            ids => Task.FromResult<IReadOnlyList<ListPanelChoice>>(
                ids.Select(v => new ListPanelChoice(v, Translate(field, v))).ToList()));
    }

    /// <summary>
    /// Appends one query parameter using "?" or "&amp;" depending on whether the endpoint already
    /// has a query; for example "api/x?kind=1" with name search and value "ab" gives
    /// "api/x?kind=1&amp;search=ab". A null value is sent as empty.
    /// </summary>
    private static string Endpoint(string endpoint, string name, string value)
        => endpoint + (endpoint.Contains('?', StringComparison.Ordinal) ? "&" : "?") + name + "=" + Uri.EscapeDataString(value ?? "");

    /// <summary>
    /// Read-only lookup; the blank value returned for a missing path is not added to _values.
    /// </summary>
    private ListPanelValue ValueOf(string path)
        => _values.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))
           ?? new ListPanelValue { Path = path };

    /// <summary>
    /// The single write path for all editors: finds or creates the condition for the path, applies
    /// the change, then removes every empty condition, so a cleared editor removes its entry and a
    /// new entry that stays empty is never kept. The parent receives a new list, not _values
    /// itself.
    /// </summary>
    private async Task UpdateAsync(string path, Action<ListPanelValue> change)
    {
        var value = _values.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
        if (value is null)
        {
            value = new ListPanelValue { Path = path };
            _values.Add(value);
        }
        change(value);
        _values.RemoveAll(v => v.IsEmpty);
        await OnChanged.InvokeAsync(_values.ToList());
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads: marked custom, or a non-empty stored period
    /// that is not relative.
    /// </summary>
    private bool IsCustom(string path, ListPanelValue value)
        => _custom.Contains(path)
         || value.Period is { Length: > 0 } period
         && !PrileNix.Contracts.Settings.Periods.Relative.Contains(period);

    /// <summary>
    /// Choosing the custom option only marks the path and notifies nobody; the condition changes
    /// once SetRangeAsync receives both dates. Choosing "" clears the period, and any other choice
    /// stores it and ends custom mode.
    /// </summary>
    private Task SetPeriodAsync(string path, string rule)
    {
        if (rule == CustomPeriod)
        {
            _custom.Add(path);
            return Task.CompletedTask;
        }
        _custom.Remove(path);
        _pending.Remove(path);
        return UpdateAsync(path, v => v.Period = string.IsNullOrEmpty(rule) ? null : rule);
    }

    /// <summary>Границы своего периода «yyyy-MM-dd..yyyy-MM-dd»; иначе обе пустые.</summary>
    private static (DateTime? from, DateTime? to) Range(string? period)
    {
        // Requires exactly two parts split on "..", each parsed exactly as yyyy-MM-dd in the
        // invariant culture; any other input gives two nulls.
        var parts = period?.Split("..") ?? [];
        return parts.Length == 2 && DateTime.TryParseExact(parts[0], "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var a)
            && DateTime.TryParseExact(parts[1], "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var b)
            ? (a, b)
            : (null, null);
    }

    /// <summary>
    /// With one end missing, the picked end is kept in _pending and nothing is sent; clearing both
    /// ends removes the period at once.
    /// </summary>
    private Task SetRangeAsync(string path, DateTime? from, DateTime? to)
    {
        if (from is null || to is null)
        {
            _pending[path] = (from, to);
            return from is null && to is null
                ? UpdateAsync(path, v => v.Period = null)
                : Task.CompletedTask; // выбрали одну границу — ждём вторую
        }
        _pending.Remove(path);
        // Reversed ends are swapped, so the stored range always runs from the earlier date to the
        // later one.
        var (start, end) = from <= to ? (from.Value, to.Value) : (to.Value, from.Value);
        // DateOnly.FromDateTime drops the time of day before the range is formatted into the
        // stored period.
        return UpdateAsync(path, v => v.Period = new PrileNix.Contracts.Settings.DateRange(
            DateOnly.FromDateTime(start), DateOnly.FromDateTime(end)).ToString());
    }

    /// <summary>Границы хранятся в инвариантной культуре.</summary>
    private static decimal? Number(string? text)
        => decimal.TryParse(text, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Updates only the chosen bound, writing an invariant-culture string; a null number clears
    /// that bound, and if the condition then reports IsEmpty, UpdateAsync drops it.
    /// </summary>
    private Task SetNumberAsync(string path, decimal? number, bool from)
        => UpdateAsync(path, v =>
        {
            var text = number?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (from)
            {
                v.From = text;
            }
            else
            {
                v.To = text;
            }
        });

    /// <summary>
    /// "true" and "false" map to bools; "" or any other value clears the flag.
    /// </summary>
    private Task SetFlagAsync(string path, string? flag)
        => UpdateAsync(path, v => v.Flag = flag switch { "true" => true, "false" => false, _ => null });

    /// <summary>
    /// An empty or null selection is stored as null, so the condition can become empty and be
    /// removed.
    /// </summary>
    private Task SetValuesAsync(string path, string[]? values)
        => UpdateAsync(path, v => v.Values = values is { Length: > 0 } ? values.ToList() : null);

    /// <summary>
    /// Whitespace-only text clears the condition; other text is stored trimmed.
    /// </summary>
    private Task SetTextAsync(string path, string? text)
        => UpdateAsync(path, v => v.Text = string.IsNullOrWhiteSpace(text) ? null : text.Trim());

    /// <summary>
    /// Resets the conditions, custom marks, pending dates and selection, then sends an empty list;
    /// loaded sets are kept.
    /// </summary>
    private async Task ClearAsync()
    {
        _values.Clear();
        _custom.Clear();
        _pending.Clear();
        _setId = null;
        await OnChanged.InvokeAsync([]);
    }

    /// <summary>
    /// Editor descriptor: Fixed holds static options, Load fetches options for a search text, and
    /// Resolve turns stored ids back into choices.
    /// </summary>
    private sealed record PanelField(
        string Path, string Label, FieldKind Kind,
        IReadOnlyList<ListPanelChoice>? Fixed = null,
        Func<string, Task<IReadOnlyList<ListPanelChoice>>>? Load = null,
        Func<IReadOnlyList<string>, Task<IReadOnlyList<ListPanelChoice>>>? Resolve = null);

    /// <summary>
    /// Shared by the set, period and flag drop-downs; its property names match the "Value" and
    /// "Text" strings given to DropDownListFieldSettings.
    /// </summary>
    private sealed record SetOption(string Value, string Text);

    /// <summary>
    /// Chooses the editor in BuildRenderTree; Text is also the switch's default branch.
    /// </summary>
    private enum FieldKind { Text, Date, Number, Flag, Choice }
}
