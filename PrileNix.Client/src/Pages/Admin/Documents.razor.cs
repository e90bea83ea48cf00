/*
 * Renders the admin page for document numbering series. It shows a grid of document types and
 * three modal dialogs: one edits a type's symbol, format, period, scope and options, one sets the
 * next counter value, and one previews and applies a numbering scope to a whole document kind.
 * LoadAsync fetches every type and derives the grid rows and option columns from them. The edit
 * and counter dialogs share _editing and _busy, and each dialog's visible flag is set by the
 * methods and bound back through VisibleChanged. In the edit dialog every field change goes
 * through ChangedAsync, which asks the server for a number preview, and Save stays disabled until
 * that preview is valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

/// <summary>Číselné řady na dokumenty – druhy, výstupní formáty a čísla.</summary>
[Authorize(Policy = "Permission:core.documents.manage")]
[Route("/admin/documents")]
public class Documents : PluginComponentBase
{
    /// <summary>
    /// Format templates offered as one-click buttons when the type is numbered company-wide. The
    /// first entry is paired with ScopedExamples[0], and SetScope swaps between the two.
    /// </summary>
    private static readonly string[] CompanyExamples = ["{SYMBOL}/{YYYY}/{N:6}", "{SYMBOL}/{N}/{MM}/{YYYY}", "{N:4}/{MM}/{YY}/{SYMBOL}"];
    /// <summary>
    /// The same three templates with a {SCOPE} token added, offered when Apart is true. They are
    /// index-aligned with CompanyExamples, and SetScope relies on that for index 0.
    /// </summary>
    private static readonly string[] ScopedExamples = ["{SYMBOL}/{SCOPE}/{YYYY}/{N:6}", "{SYMBOL}/{N}/{SCOPE}/{YYYY}", "{N:4}/{SCOPE}/{YY}/{SYMBOL}"];

    /// <summary>
    /// Row actions passed to the grid, built once in the constructor. Edit shows inline and SetNext
    /// in the row menu.
    /// </summary>
    private readonly IReadOnlyList<ListAction<DocumentTypeDto>> _actions;
    /// <summary>
    /// Starts empty so the first render has a value. OnInitialized replaces it with the single
    /// apply-scope action.
    /// </summary>
    private IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();
    /// <summary>
    /// Every document type as returned by the server. Parent looks up follow targets here, and
    /// SaveAsync finds the refreshed copy of the edited type here.
    /// </summary>
    private List<DocumentTypeDto> _types = new();
    /// <summary>
    /// The same objects as _types, reordered so that types of one Kind sit together. This is the
    /// list the grid shows.
    /// </summary>
    private List<DocumentTypeDto> _rows = new();
    /// <summary>
    /// One entry per distinct option key found across all types. Each entry becomes an extra yes/no
    /// column in the grid.
    /// </summary>
    private List<DocumentTypeOptionDto> _options = new();
    /// <summary>
    /// Editable values of the edited type's non-fixed options, keyed by option key. SaveAsync
    /// compares them with the type's stored values to find which ones changed.
    /// </summary>
    private Dictionary<string, bool> _values = new();
    /// <summary>
    /// Pending edits sent both to the preview endpoint and to the save endpoint. Scope stays null
    /// until the user picks one, and null means "keep the saved scope".
    /// </summary>
    private SaveDocumentTypeRequest _model = new();
    private List<SelectOption<DocumentKind>> _kinds = new();
    private ApplyNumberingScopeRequest _apply = new();
    private List<NumberingScopeChangeDto> _changes = new();
    private List<DocumentCounterDto> _counters = new();
    private List<ScopeOption> _scopes = new();
    /// <summary>
    /// The type open in either the edit dialog or the counter dialog. Both dialogs set it and
    /// render nothing while it is null.
    /// </summary>
    private DocumentTypeDto _editing;
    /// <summary>
    /// Latest server preview for _model. Its Valid flag gates the edit dialog's Save button.
    /// </summary>
    private DocumentNumberPreview _preview;
    private bool _open;
    private bool _enabled;
    /// <summary>
    /// Set during saves and applies in all three dialogs. It disables their primary buttons so a
    /// second click cannot start an overlapping request.
    /// </summary>
    private bool _busy;
    private bool _applyOpen;
    /// <summary>
    /// Counter row selected in the counter dialog. It is null when the type has no counters or no
    /// row matches the chosen scope.
    /// </summary>
    private DocumentCounterDto _counter;
    /// <summary>
    /// Value the user wants the counter to continue from. Select resets it to the selected
    /// counter's Next, or to 1 when no counter is selected.
    /// </summary>
    private long _next;
    /// <summary>
    /// Confirms that numbers between the counter's Next and _next may be skipped. Select resets it
    /// to false on every selection.
    /// </summary>
    private bool _allowGap;
    private bool _nextOpen;

    public Documents()
    {
        // Both handlers call StateHasChanged after the await so the page re-renders with the
        // dialog flags and data the called method has just set.
        _actions =
        [
            SimpleListActions.Action<DocumentTypeDto>("documents.edit", "Common.Edit", "e-icons e-edit", async t =>
            {
                await EditAsync(t);
                StateHasChanged();
            }, ListActionPlacement.Inline, null, default, null, null, 100),
            SimpleListActions.Action<DocumentTypeDto>("documents.next", "Documents.SetNext", "e-icons e-settings", async t =>
            {
                await OpenNextAsync(t);
                StateHasChanged();
            }, ListActionPlacement.Menu, null, default, null, null, 100),
        ];
    }

    /// <summary>
    /// True when the edited type is numbered per register, or when its effective scope is not
    /// None. The effective scope is the pending choice in _model, or the saved scope when nothing
    /// was chosen. It selects the example set and adds the scope-token hint under the format field.
    /// </summary>
    private bool Apart => _editing is { } type && (type.PerRegister || (_model.Scope ?? type.Scope) != NumberingScope.None);

    /// <summary>
    /// Apart reads _editing and _model, so the example buttons switch sets as soon as a different
    /// scope is picked, before anything is saved.
    /// </summary>
    private string[] Examples => Apart ? ScopedExamples : CompanyExamples;

    /// <summary>
    /// The integer passed with each builder call is the sequence number Blazor uses to match output
    /// between renders. Each one must stay fixed to its call site. The numbers repeat on every pass
    /// of a loop, which is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(2, L["Documents.Title"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["Documents.Title"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "app-message");
        builder.AddContent(11, L["Documents.Hint"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n");
        // Grid of document types. Its refresh callback is LoadAsync, so the list's own refresh
        // refetches from the server.
        builder.OpenComponent<SimpleList<DocumentTypeDto>>(13);
        builder.AddComponentParameter(14, "Items", (IEnumerable<DocumentTypeDto>)_rows);
        builder.AddComponentParameter(15, "OnRefresh", (Func<Task>)LoadAsync);
        builder.AddComponentParameter(16, "Actions", _actions);
        // Disabled types are passed as inactive rows for the list to mark.
        builder.AddComponentParameter(17, "Inactive", (Func<DocumentTypeDto, bool>)(t => !t.Enabled));
        builder.AddComponentParameter(18, "RibbonActions", _ribbon);
        // Free-text search matches the localized title, the symbol and the format joined with
        // spaces. For example, typing a symbol finds its row even if the title differs.
        builder.AddComponentParameter(19, "SearchText", (Func<DocumentTypeDto, string>)(t => (string)L[t.TitleKey] + " " + t.Symbol + " " + t.Format));
        builder.AddComponentParameter(20, "PageSize", 100);
        builder.AddAttribute(21, "Columns", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<GridColumn>(22);
            __builder2.AddComponentParameter(23, "Field", "Kind");
            __builder2.AddComponentParameter(24, "HeaderText", (string)L["Common.Type"]);
            __builder2.AddComponentParameter(25, "Width", "200");
            // Kind is shown as its localized enum name, not its raw value.
            __builder2.AddAttribute(26, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                __builder3.AddContent(27, L.Enum(((DocumentTypeDto)context).Kind));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(28, "\n        ");
            __builder2.OpenComponent<GridColumn>(29);
            __builder2.AddComponentParameter(30, "HeaderText", (string)L["Documents.Type"]);
            __builder2.AddComponentParameter(31, "MinWidth", "200");
            __builder2.AddAttribute(32, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                __builder3.AddContent(33, L[((DocumentTypeDto)context).TitleKey]);
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(34, "\n        ");
            __builder2.OpenComponent<GridColumn>(35);
            __builder2.AddComponentParameter(36, "Field", "Symbol");
            __builder2.AddComponentParameter(37, "HeaderText", (string)L["Documents.Symbol"]);
            __builder2.AddComponentParameter(38, "Width", "110");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(39, "\n        ");
            __builder2.OpenComponent<GridColumn>(40);
            __builder2.AddComponentParameter(41, "Field", "Format");
            __builder2.AddComponentParameter(42, "HeaderText", (string)L["Documents.Format"]);
            __builder2.AddComponentParameter(43, "Width", "220");
            __builder2.AddAttribute(44, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                __builder3.OpenElement(45, "code");
                __builder3.AddContent(46, ((DocumentTypeDto)context).Format);
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(47, "\n        ");
            __builder2.OpenComponent<GridColumn>(48);
            __builder2.AddComponentParameter(49, "Field", "Period");
            __builder2.AddComponentParameter(50, "HeaderText", (string)L["Documents.Period"]);
            __builder2.AddComponentParameter(51, "Width", "140");
            __builder2.AddAttribute(52, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                __builder3.AddContent(53, L.Enum(((DocumentTypeDto)context).Period));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(54, "\n        ");
            __builder2.OpenComponent<GridColumn>(55);
            __builder2.AddComponentParameter(56, "Field", "Scope");
            __builder2.AddComponentParameter(57, "HeaderText", (string)L["Documents.NumberedPer"]);
            __builder2.AddComponentParameter(58, "Width", "170");
            __builder2.AddAttribute(59, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                // A per-register type shows the generic scope label. Any other type shows its
                // scope's enum name, as ScopeText decides.
                __builder3.AddContent(60, ScopeText((DocumentTypeDto)context));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(61, "\n        ");
            __builder2.OpenComponent<GridColumn>(62);
            __builder2.AddComponentParameter(63, "Field", "NextNumber");
            __builder2.AddComponentParameter(64, "HeaderText", (string)L["Documents.NextNumber"]);
            __builder2.AddComponentParameter(65, "Width", "170");
            __builder2.AddAttribute(66, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                __builder3.OpenElement(67, "strong");
                __builder3.AddContent(68, ((DocumentTypeDto)context).NextNumber);
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            // One column per option key collected by LoadAsync, so the column set follows
            // whichever options the loaded types carry.
            foreach (var option in _options)
            {
                __builder2.OpenComponent<GridColumn>(69);
                __builder2.AddComponentParameter(70, "HeaderText", (string)L[option.LabelKey]);
                __builder2.AddComponentParameter(71, "Width", "150");
                __builder2.AddAttribute(72, "Template", (RenderFragment<object>)(context => __builder3 =>
                {
                    // The match is null when this row's type lacks the option. The badge then
                    // shows false.
                    var match = ((DocumentTypeDto)context).Options.FirstOrDefault(o => o.Key == option.Key);
                    __builder3.OpenComponent<YesNoBadge>(73);
                    __builder3.AddComponentParameter(74, "Value", match?.Value ?? false);
                    __builder3.CloseComponent();
                    // A fixed option cannot be changed in the dialog. The grid marks it with the
                    // "always" note next to its badge.
                    if (match is { Fixed: true })
                    {
                        __builder3.OpenElement(75, "span");
                        __builder3.AddAttribute(76, "class", "app-message");
                        __builder3.AddContent(77, L["Documents.Always"]);
                        __builder3.CloseElement();
                    }
                }));
                __builder2.CloseComponent();
            }
            __builder2.OpenComponent<GridColumn>(78);
            __builder2.AddComponentParameter(79, "Field", "Enabled");
            __builder2.AddComponentParameter(80, "HeaderText", (string)L["Documents.Enabled"]);
            __builder2.AddComponentParameter(81, "Width", "150");
            __builder2.AddAttribute(82, "Template", (RenderFragment<object>)(context => __builder3 =>
            {
                var row = (DocumentTypeDto)context;
                __builder3.OpenComponent<YesNoBadge>(83);
                __builder3.AddComponentParameter(84, "Value", row.Enabled);
                __builder3.CloseComponent();
                // The grid checks for a followed parent before CanDisable, while the edit dialog
                // checks CanDisable first. A row with both shows the follows note here and a
                // checkbox in the dialog.
                if (Parent(row) is { } parent)
                {
                    __builder3.OpenElement(85, "span");
                    __builder3.AddAttribute(86, "class", "app-message");
                    __builder3.AddAttribute(87, "title", (string)L["Documents.FollowsHint"]);
                    __builder3.AddContent(88, L["Documents.Follows", new object[] { L[parent.TitleKey] }]);
                    __builder3.CloseElement();
                }
                else if (!row.CanDisable)
                {
                    __builder3.OpenElement(89, "span");
                    __builder3.AddAttribute(90, "class", "app-message");
                    __builder3.AddAttribute(91, "title", (string)L["Documents.RequiredHint"]);
                    __builder3.AddContent(92, L["Documents.Always"]);
                    __builder3.CloseElement();
                }
            }));
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(93, "\n\n");
        builder.OpenComponent<SfDialog>(94);
        builder.AddComponentParameter(95, "IsModal", true);
        builder.AddComponentParameter(96, "Width", "520px");
        builder.AddComponentParameter(97, "ShowCloseIcon", true);
        builder.AddComponentParameter(98, "Visible", _open);
        // Keeps _open in step when the dialog is closed by its close icon rather than by the
        // Cancel button.
        builder.AddComponentParameter(99, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DialogTemplates>(101);
            __builder2.AddAttribute(102, "Header", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(103, _editing is null ? "" : (string)L[_editing.TitleKey]);
            }));
            __builder2.AddAttribute(104, "Content", (RenderFragment)(__builder3 =>
            {
                // The dialog exists before any edit starts. Until EditAsync sets _editing, its
                // body is empty, which also keeps the _editing reads below from running on null.
                if (_editing is null)
                {
                    return;
                }
                __builder3.OpenElement(105, "div");
                __builder3.AddAttribute(106, "class", "app-field");
                // Three mutually exclusive cases: a type that can be disabled gets a checkbox, a
                // type that follows another shows its parent's title, and any other type is shown
                // as always required.
                if (_editing.CanDisable)
                {
                    __builder3.OpenComponent<SfCheckBox<bool>>(107);
                    __builder3.AddComponentParameter(108, "Label", (string)L["Documents.Enabled"]);
                    // The checkbox edits only _enabled. SaveAsync sends it through a separate
                    // endpoint, and only when it differs from the type's current flag.
                    __builder3.AddComponentParameter(109, "Checked", _enabled);
                    __builder3.AddComponentParameter(110, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _enabled = value));
                    __builder3.AddComponentParameter(111, "CheckedExpression", (Expression<Func<bool>>)(() => _enabled));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(112, "\n                        ");
                    __builder3.OpenElement(113, "div");
                    __builder3.AddAttribute(114, "class", "app-message");
                    __builder3.AddContent(115, L["Documents.EnabledHint"]);
                    __builder3.CloseElement();
                }
                else if (Parent(_editing) is { } parent)
                {
                    __builder3.OpenElement(116, "label");
                    __builder3.AddAttribute(117, "class", "app-label");
                    __builder3.AddContent(118, L["Documents.Enabled"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(119, "\n                        ");
                    __builder3.OpenElement(120, "div");
                    __builder3.AddContent(121, L["Documents.Follows", new object[] { L[parent.TitleKey] }]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(122, "\n                        ");
                    __builder3.OpenElement(123, "div");
                    __builder3.AddAttribute(124, "class", "app-message");
                    __builder3.AddContent(125, L["Documents.FollowsHint"]);
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(126, "label");
                    __builder3.AddAttribute(127, "class", "app-label");
                    __builder3.AddContent(128, L["Documents.Enabled"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(129, "\n                        ");
                    __builder3.OpenElement(130, "div");
                    __builder3.AddContent(131, L["Documents.Required"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(132, "\n                        ");
                    __builder3.OpenElement(133, "div");
                    __builder3.AddAttribute(134, "class", "app-message");
                    __builder3.AddContent(135, L["Documents.RequiredHint"]);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
                __builder3.AddMarkupContent(136, "\n                ");
                __builder3.OpenElement(137, "div");
                __builder3.AddAttribute(138, "class", "app-form-columns");
                __builder3.OpenElement(139, "div");
                __builder3.AddAttribute(140, "class", "app-field");
                __builder3.OpenElement(141, "label");
                __builder3.AddAttribute(142, "class", "app-label");
                __builder3.AddContent(143, L["Documents.Symbol"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(144, "\n                        ");
                __builder3.OpenComponent<SfTextBox>(145);
                __builder3.AddComponentParameter(146, "Value", _model.Symbol);
                // Every field edit goes through ChangedAsync, so each keystroke that raises
                // ValueChanged triggers a fresh server preview.
                __builder3.AddComponentParameter(147, "ValueChanged", EventCallback.Factory.Create<string>(this, (Func<string, Task>)(v => ChangedAsync(() => _model.Symbol = v))));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(148, "\n                    ");
                __builder3.OpenElement(149, "div");
                __builder3.AddAttribute(150, "class", "app-field");
                __builder3.OpenElement(151, "label");
                __builder3.AddAttribute(152, "class", "app-label");
                __builder3.AddContent(153, L["Documents.Period"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(154, "\n                        ");
                __builder3.OpenComponent<EnumDropDown<NumberingPeriod>>(155);
                __builder3.AddComponentParameter(156, "Value", _model.Period);
                __builder3.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<NumberingPeriod>(this, (Func<NumberingPeriod, Task>)(v => ChangedAsync(() => _model.Period = v))));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
                // The scope picker only appears when the type offers more than one scope. A single
                // scope offers nothing to choose.
                if (_editing.Scopes.Count > 1)
                {
                    __builder3.OpenElement(158, "div");
                    __builder3.AddAttribute(159, "class", "app-field");
                    __builder3.OpenElement(160, "label");
                    __builder3.AddAttribute(161, "class", "app-label");
                    __builder3.AddContent(162, L["Documents.NumberedPer"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(163, "\n                        ");
                    __builder3.OpenComponent<EnumDropDown<NumberingScope>>(164);
                    __builder3.AddComponentParameter(165, "Options", ScopeOptions(_editing.Scopes));
                    // Shows the pending choice, or falls back to the saved scope while
                    // _model.Scope is still null.
                    __builder3.AddComponentParameter(166, "Value", _model.Scope ?? _editing.Scope);
                    // SetScope may also rewrite the format, and ChangedAsync then previews the
                    // result.
                    __builder3.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<NumberingScope>(this, (Func<NumberingScope, Task>)(v => ChangedAsync(() => SetScope(v)))));
                    __builder3.CloseComponent();
                    // Warns only when a scope has been picked and it differs from the saved one.
                    // Re-picking the saved scope hides the warning.
                    if (_model.Scope is { } chosenScope && chosenScope != _editing.Scope)
                    {
                        __builder3.OpenElement(168, "div");
                        __builder3.AddAttribute(169, "class", "app-warning-text");
                        __builder3.AddContent(170, L["Documents.ScopeChangeHint"]);
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(171, "div");
                __builder3.AddAttribute(172, "class", "app-field");
                __builder3.OpenElement(173, "label");
                __builder3.AddAttribute(174, "class", "app-label");
                __builder3.AddContent(175, L["Documents.Format"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(176, "\n                    ");
                __builder3.OpenComponent<SfTextBox>(177);
                __builder3.AddComponentParameter(178, "Value", _model.Format);
                __builder3.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<string>(this, (Func<string, Task>)(v => ChangedAsync(() => _model.Format = v))));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(180, "\n                    ");
                __builder3.OpenElement(181, "div");
                __builder3.AddAttribute(182, "class", "app-message");
                __builder3.AddContent(183, L["Documents.Tokens"]);
                // Adds the hint about the scope token only when Apart is true, the same condition
                // that selects ScopedExamples.
                __builder3.AddContent(184, Apart ? " " + (string)L["Documents.ScopeToken"] : "");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(185, "\n                ");
                __builder3.OpenElement(186, "div");
                __builder3.AddAttribute(187, "class", "app-toolbar");
                // Each button copies its template into the format and previews it. The loop
                // variable is captured per iteration, so each button keeps its own template.
                foreach (var example in Examples)
                {
                    __builder3.OpenComponent<SfButton>(188);
                    __builder3.AddComponentParameter(189, "CssClass", "e-small e-flat");
                    __builder3.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)(() => ChangedAsync(() => _model.Format = example))));
                    __builder3.AddAttribute(191, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenElement(192, "code");
                        __builder4.AddContent(193, example);
                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();
                }
                __builder3.CloseElement();
                // A valid preview shows the next number. Otherwise an error code is turned into a
                // localization key; for example, an error "X" is looked up as "Error.X". With no
                // preview at all, neither line shows.
                if (_preview?.Valid == true)
                {
                    __builder3.OpenElement(194, "p");
                    __builder3.AddContent(195, L["Documents.NextNumber"]);
                    __builder3.AddContent(196, ": ");
                    __builder3.OpenElement(197, "strong");
                    __builder3.AddContent(198, _preview.Next);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else if (_preview?.Error is { } error)
                {
                    __builder3.OpenElement(199, "p");
                    __builder3.AddAttribute(200, "class", "app-error");
                    __builder3.AddContent(201, L["Error." + error]);
                    __builder3.CloseElement();
                }
                // _values is empty when the type has no non-fixed options. In that case neither
                // the checkboxes nor their hint are rendered.
                if (_values.Count > 0)
                {
                    foreach (var option in _editing.Options.Where(o => !o.Fixed))
                    {
                        __builder3.OpenElement(202, "div");
                        __builder3.AddAttribute(203, "class", "app-field");
                        __builder3.OpenComponent<SfCheckBox<bool>>(204);
                        // The indexer is safe here because EditAsync filled _values from the same
                        // non-fixed options. These checkboxes set _values directly and do not
                        // trigger a preview.
                        __builder3.AddComponentParameter(205, "Checked", _values[option.Key]);
                        __builder3.AddComponentParameter(206, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)(v => _values[option.Key] = v)));
                        __builder3.AddComponentParameter(207, "Label", (string)L[option.LabelKey]);
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    __builder3.OpenElement(208, "p");
                    __builder3.AddAttribute(209, "class", "app-message");
                    __builder3.AddContent(210, L["Documents.OptionHint"]);
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(211, "p");
                __builder3.AddAttribute(212, "class", "app-message");
                // Shows the built-in symbol, format and period that Restore defaults returns to.
                __builder3.AddContent(213, L["Documents.Defaults", new object[] { _editing.DefaultSymbol, _editing.DefaultFormat, L.Enum(_editing.DefaultPeriod) }]);
                __builder3.CloseElement();
            }));
            __builder2.AddAttribute(214, "FooterTemplate", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SfButton>(215);
                __builder3.AddComponentParameter(216, "CssClass", "e-primary");
                // A null preview counts as not valid, so Save stays disabled until the first
                // preview succeeds.
                __builder3.AddComponentParameter(217, "Disabled", _busy || _preview?.Valid != true);
                __builder3.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)SaveAsync));
                __builder3.AddAttribute(219, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(220, L["Common.Save"])));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(221, "\n            ");
                __builder3.OpenComponent<SfButton>(222);
                __builder3.AddComponentParameter(223, "CssClass", "e-flat");
                __builder3.AddComponentParameter(224, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)ResetAsync));
                __builder3.AddAttribute(225, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(226, L["Documents.RestoreDefaults"])));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(227, "\n            ");
                __builder3.OpenComponent<SfButton>(228);
                // Cancel only hides the dialog. _model and _values keep their edits until the next
                // EditAsync rebuilds them.
                __builder3.AddComponentParameter(229, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => _open = false)));
                __builder3.AddAttribute(230, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(231, L["Common.Cancel"])));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(232, "\n\n");
        builder.OpenComponent<SfDialog>(233);
        builder.AddComponentParameter(234, "IsModal", true);
        builder.AddComponentParameter(235, "Width", "480px");
        builder.AddComponentParameter(236, "ShowCloseIcon", true);
        builder.AddComponentParameter(237, "Visible", _nextOpen);
        builder.AddComponentParameter(238, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _nextOpen = value));
        builder.AddAttribute(239, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DialogTemplates>(240);
            __builder2.AddAttribute(241, "Header", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(242, L["Documents.SetNext"]);
                __builder3.AddContent(243, _editing is null ? "" : $" – {L[_editing.TitleKey]}");
            }));
            __builder2.AddAttribute(244, "Content", (RenderFragment)(__builder3 =>
            {
                if (_editing is null)
                {
                    return;
                }
                // With no counter rows the dialog explains why. The wording depends on whether the
                // type is numbered per register.
                if (_counters.Count == 0)
                {
                    __builder3.OpenElement(245, "p");
                    __builder3.AddAttribute(246, "class", "app-message");
                    __builder3.AddContent(247, (string)(_editing.PerRegister ? L["Documents.NoScopes"] : L["Documents.NoCodes"]));
                    __builder3.CloseElement();
                }
                // The picker is shown only if at least one counter belongs to a scope.
                // Company-wide counters carry a null Scope and have nothing to pick.
                if (_counters.Any(c => c.Scope != null))
                {
                    __builder3.OpenElement(248, "div");
                    __builder3.AddAttribute(249, "class", "app-field");
                    __builder3.OpenElement(250, "label");
                    __builder3.AddAttribute(251, "class", "app-label");
                    __builder3.AddContent(252, _editing.PerRegister ? (string)L["Documents.Scope"] : L.Enum(_editing.Scope));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(253, "\n                        ");
                    __builder3.OpenComponent<SfDropDownList<string, ScopeOption>>(254);
                    __builder3.AddComponentParameter(255, "DataSource", (IEnumerable<ScopeOption>)_scopes);
                    // Bound to the selected counter's scope string. SelectScope looks the row up
                    // again by that string.
                    __builder3.AddComponentParameter(256, "Value", _counter?.Scope);
                    __builder3.AddComponentParameter(257, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)SelectScope));
                    __builder3.AddAttribute(258, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<DropDownListFieldSettings>(259);
                        __builder4.AddComponentParameter(260, "Value", nameof(ScopeOption.Scope));
                        __builder4.AddComponentParameter(261, "Text", nameof(ScopeOption.Text));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
                if (_counter is { } counter)
                {
                    __builder3.OpenElement(262, "p");
                    // The counter's Period is passed into the localized "last issued" text, and a
                    // counter that has issued nothing yet shows a dash.
                    __builder3.AddContent(263, L["Documents.LastIssued", new object[] { counter.Period }]);
                    __builder3.AddContent(264, ": ");
                    __builder3.OpenElement(265, "strong");
                    __builder3.AddContent(266, counter.LastIssued ?? "–");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(267, "\n                    ");
                    __builder3.OpenElement(268, "div");
                    __builder3.AddAttribute(269, "class", "app-field");
                    __builder3.OpenElement(270, "label");
                    __builder3.AddAttribute(271, "class", "app-label");
                    __builder3.AddContent(272, L["Documents.NextCounter"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(273, "\n                        ");
                    __builder3.OpenComponent<SfNumericTextBox<long>>(274);
                    // The lower bound comes from the counter itself, and values above 999999999
                    // are rejected. The "0" format shows the value without grouping or decimals.
                    __builder3.AddComponentParameter(275, "Min", counter.Lowest);
                    __builder3.AddComponentParameter(276, "Max", 999999999L);
                    __builder3.AddComponentParameter(277, "Format", "0");
                    __builder3.AddComponentParameter(278, "Value", _next);
                    __builder3.AddComponentParameter(279, "ValueChanged", EventCallback.Factory.Create<long>(this, value => _next = value));
                    __builder3.AddComponentParameter(280, "ValueExpression", (Expression<Func<long>>)(() => _next));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(281, "\n                    ");
                    __builder3.OpenElement(282, "p");
                    __builder3.AddContent(283, L["Documents.NextNumber"]);
                    __builder3.AddContent(284, ": ");
                    __builder3.OpenElement(285, "strong");
                    // Live rendering of the number that _next would produce, built locally by
                    // Number without a server call.
                    __builder3.AddContent(286, Number(_next));
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    // A forward jump leaves a gap. For example, with Next 42 and _next 45, the
                    // warning names the numbers for 42 through 44 and asks for confirmation.
                    if (_next > counter.Next)
                    {
                        __builder3.OpenElement(287, "p");
                        __builder3.AddAttribute(288, "class", "app-warning-text");
                        __builder3.AddContent(289, L["Documents.GapWarning", new object[] { Number(counter.Next), Number(_next - 1) }]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(290, "\n                        ");
                        __builder3.OpenComponent<SfCheckBox<bool>>(291);
                        __builder3.AddComponentParameter(292, "Label", (string)L["Documents.GapConfirm"]);
                        __builder3.AddComponentParameter(293, "Checked", _allowGap);
                        __builder3.AddComponentParameter(294, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _allowGap = value));
                        __builder3.AddComponentParameter(295, "CheckedExpression", (Expression<Func<bool>>)(() => _allowGap));
                        __builder3.CloseComponent();
                    }
                    __builder3.OpenElement(296, "p");
                    __builder3.AddAttribute(297, "class", "app-message");
                    __builder3.AddContent(298, L["Documents.SetNextHint"]);
                    __builder3.CloseElement();
                }
            }));
            __builder2.AddAttribute(299, "FooterTemplate", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SfButton>(300);
                __builder3.AddComponentParameter(301, "CssClass", "e-primary");
                // Save needs a counter, a value at or above Lowest, and a change from Next. A
                // forward jump also needs the gap confirmed. For example, with Lowest 10 and Next
                // 42, values 10 to 41 save directly, 42 stays disabled, and 43 or more need the
                // checkbox.
                __builder3.AddComponentParameter(302, "Disabled", _busy || _counter is null || _next < _counter.Lowest || _next == _counter.Next || (_next > _counter.Next && !_allowGap));
                __builder3.AddComponentParameter(303, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)SaveNextAsync));
                __builder3.AddAttribute(304, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(305, L["Common.Save"])));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(306, "\n            ");
                __builder3.OpenComponent<SfButton>(307);
                __builder3.AddComponentParameter(308, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => _nextOpen = false)));
                __builder3.AddAttribute(309, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(310, L["Common.Cancel"])));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(311, "\n\n");
        builder.OpenComponent<SfDialog>(312);
        builder.AddComponentParameter(313, "IsModal", true);
        builder.AddComponentParameter(314, "Width", "760px");
        builder.AddComponentParameter(315, "ShowCloseIcon", true);
        builder.AddComponentParameter(316, "Visible", _applyOpen);
        builder.AddComponentParameter(317, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _applyOpen = value));
        builder.AddAttribute(318, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DialogTemplates>(319);
            __builder2.AddAttribute(320, "Header", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(321, L["Documents.ApplyScope"]);
            }));
            __builder2.AddAttribute(322, "Content", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenElement(323, "div");
                __builder3.AddAttribute(324, "class", "app-form-columns");
                __builder3.OpenElement(325, "div");
                __builder3.AddAttribute(326, "class", "app-field");
                __builder3.OpenElement(327, "label");
                __builder3.AddAttribute(328, "class", "app-label");
                __builder3.AddContent(329, L["Documents.ApplyScope.Kind"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(330, "\n                    ");
                __builder3.OpenComponent<EnumDropDown<DocumentKind>>(331);
                __builder3.AddComponentParameter(332, "Options", (IEnumerable<SelectOption<DocumentKind>>)_kinds);
                __builder3.AddComponentParameter(333, "Value", _apply.Kind);
                // Changing the kind resets the scope to that kind's own scope. The Company kind
                // gets None, and every other kind gets PointOfSale.
                __builder3.AddComponentParameter(334, "ValueChanged", EventCallback.Factory.Create<DocumentKind>(this, (Func<DocumentKind, Task>)(v => ChangeApplyAsync(v, v == DocumentKind.Company ? NumberingScope.None : NumberingScope.PointOfSale))));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(335, "\n                ");
                __builder3.OpenElement(336, "div");
                __builder3.AddAttribute(337, "class", "app-field");
                __builder3.OpenElement(338, "label");
                __builder3.AddAttribute(339, "class", "app-label");
                __builder3.AddContent(340, L["Documents.NumberedPer"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(341, "\n                    ");
                __builder3.OpenComponent<EnumDropDown<NumberingScope>>(342);
                __builder3.AddComponentParameter(343, "Value", _apply.Scope);
                __builder3.AddComponentParameter(344, "ValueChanged", EventCallback.Factory.Create<NumberingScope>(this, (Func<NumberingScope, Task>)(v => ChangeApplyAsync(_apply.Kind, v))));
                // Only None and the kind's own scope can be chosen here; a Company kind's own scope is None.
                __builder3.AddComponentParameter(345, "Options", ScopeOptions(_apply.Kind == DocumentKind.Company ? [NumberingScope.None] : [NumberingScope.None, NumberingScope.PointOfSale]));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
                // _changes is empty before the first preview returns, after a failed preview, or
                // when nothing would change. All three cases show the same message.
                if (_changes.Count == 0)
                {
                    __builder3.OpenElement(346, "p");
                    __builder3.AddAttribute(347, "class", "app-message");
                    __builder3.AddContent(348, L["Documents.ApplyScope.Nothing"]);
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(349, "table");
                    __builder3.AddAttribute(350, "class", "app-lines");
                    __builder3.OpenElement(351, "thead");
                    __builder3.OpenElement(352, "tr");
                    __builder3.OpenElement(353, "th");
                    __builder3.AddContent(354, L["Documents.Type"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(355, "th");
                    __builder3.AddContent(356, L["Documents.ApplyScope.Before"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(357, "th");
                    __builder3.AddContent(358, L["Documents.ApplyScope.After"]);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(359, "\n                    ");
                    __builder3.OpenElement(360, "tbody");
                    foreach (var change in _changes)
                    {
                        __builder3.OpenElement(361, "tr");
                        __builder3.OpenElement(362, "td");
                        __builder3.AddContent(363, L[change.TitleKey]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(364, "\n                                ");
                        __builder3.OpenElement(365, "td");
                        __builder3.OpenElement(366, "code");
                        __builder3.AddContent(367, change.Before);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(368, "\n                                ");
                        __builder3.OpenElement(369, "td");
                        // A change the server could not apply shows its localized reason in place
                        // of the new value.
                        if (change.Error is { } error)
                        {
                            __builder3.OpenElement(370, "span");
                            __builder3.AddAttribute(371, "class", "app-error");
                            __builder3.AddContent(372, L["Documents.ApplyScope.Skipped", new object[] { L["Error." + error] }]);
                            __builder3.CloseElement();
                        }
                        else
                        {
                            __builder3.OpenElement(373, "code");
                            __builder3.AddContent(374, change.After);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(375, "\n                ");
                    __builder3.OpenElement(376, "p");
                    __builder3.AddAttribute(377, "class", "app-warning-text");
                    __builder3.AddContent(378, L["Documents.ScopeChangeHint"]);
                    __builder3.CloseElement();
                }
            }));
            __builder2.AddAttribute(379, "FooterTemplate", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SfButton>(380);
                __builder3.AddComponentParameter(381, "CssClass", "e-primary");
                // All() on an empty list is true, so Run is disabled both when every change
                // carries an error and when there are no changes at all.
                __builder3.AddComponentParameter(382, "Disabled", _busy || _changes.All(c => c.Error != null));
                __builder3.AddComponentParameter(383, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)ApplyScopeAsync));
                __builder3.AddAttribute(384, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(385, L["Documents.ApplyScope.Run"])));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(386, "\n            ");
                __builder3.OpenComponent<SfButton>(387);
                __builder3.AddComponentParameter(388, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => _applyOpen = false)));
                __builder3.AddAttribute(389, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(390, L["Common.Cancel"])));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Registers the ribbon's apply-scope action, which opens its dialog through OpenApplyAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ribbon =
        [
            new RibbonAction
            {
                Key = "documents.apply-scope",
                LabelKey = "Documents.ApplyScope",
                Icon = "e-icons e-settings",
                Run = OpenApplyAsync,
                Receiver = this,
            },
        ];
    }

    /// <summary>
    /// The first load of the grid happens during initialization.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Returns the type this one follows, found by key in _types. It returns null when Follows is
    /// unset or no loaded type has that key.
    /// </summary>
    private DocumentTypeDto Parent(DocumentTypeDto type)
    {
        var follows = type.Follows;
        return follows == null ? null : _types.FirstOrDefault(t => t.Key == follows);
    }

    /// <summary>
    /// Refreshes all three derived lists from one request. Each dialog's save path and the grid's
    /// refresh call it.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _types = await Api.GetAsync<List<DocumentTypeDto>>("api/admin/documents");
        // GroupBy keeps kinds in the order they first appear, and types in their original order
        // within each kind. For example, the kinds A, B, A become A, A, B.
        _rows = _types.GroupBy(t => t.Kind).SelectMany(g => g).ToList();
        // For a key shared by several types, the first type's option entry supplies the column
        // label.
        _options = _types.SelectMany(t => t.Options).DistinctBy(o => o.Key).ToList();
    }, null);

    private string ScopeText(DocumentTypeDto type) =>
        type.PerRegister ? (string)L["Documents.Scope"] : L.Enum(type.Scope);

    /// <summary>
    /// Wraps each scope with its localized name for the enum dropdowns. Callers choose which scopes
    /// are offered.
    /// </summary>
    private List<SelectOption<NumberingScope>> ScopeOptions(IEnumerable<NumberingScope> scopes) =>
        scopes.Select(s => new SelectOption<NumberingScope>(s, L.Enum(s))).ToList();

    private void SetScope(NumberingScope scope)
    {
        _model.Scope = scope;
        if (scope == NumberingScope.None)
        {
            // Only the first example is swapped between its company and scoped forms. For example,
            // "{SYMBOL}/{YYYY}/{N:6}" becomes "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}" when leaving None.
            // Any other format, including the other examples, is kept as typed.
            _model.Format = _model.Format == ScopedExamples[0] ? CompanyExamples[0] : _model.Format;
        }
        else
        {
            // Leaving None swaps the first company template for its scoped form. The None branch
            // above does the reverse.
            _model.Format = _model.Format == CompanyExamples[0] ? ScopedExamples[0] : _model.Format;
        }
    }

    private async Task OpenApplyAsync()
    {
        // The kind dropdown offers exactly two entries: the enum's default value and Company.
        _kinds = new[] { default(DocumentKind), DocumentKind.Company }
            .Select(k => new SelectOption<DocumentKind>(k, L.Enum(k)))
            .ToList();
        // Opens with the default kind and PointOfSale scope, the same pairing ChangeApplyAsync uses for
        // any kind other than Company.
        await ChangeApplyAsync(default, NumberingScope.PointOfSale);
        _applyOpen = true;
    }

    private async Task ChangeApplyAsync(DocumentKind kind, NumberingScope scope)
    {
        // A new request and an emptied change list replace the old ones before the call. If the
        // preview fails, the dialog then shows "nothing to change" instead of a table for the
        // previous choice.
        _apply = new ApplyNumberingScopeRequest { Kind = kind, Scope = scope };
        _changes = new List<NumberingScopeChangeDto>();
        await TryAsync(async () =>
        {
            _changes = await Api.PostAsync<List<NumberingScopeChangeDto>>("api/admin/documents/scope/preview", _apply);
        }, null);
    }

    private async Task ApplyScopeAsync()
    {
        _busy = true;
        try
        {
            // Sends the same request that was last previewed, so the applied changes match the
            // table the user saw.
            if (await TryAsync(() => Api.PostAsync<List<NumberingScopeChangeDto>>("api/admin/documents/scope", _apply), "Common.Saved"))
            {
                _applyOpen = false;
                // The grid is reloaded only after a successful apply. On failure the dialog stays
                // open with its preview.
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OpenNextAsync(DocumentTypeDto type)
    {
        // Sets the type shared with the edit dialog before loading. If the load fails, the method
        // returns without opening, but _editing already points at this type.
        _editing = type;
        var loaded = await TryAsync(async () =>
        {
            _counters = await Api.GetAsync<List<DocumentCounterDto>>("api/admin/documents/" + type.Key + "/counters");
        }, null);
        if (!loaded)
        {
            return;
        }
        // Only counters with a scope become picker entries, each labelled with the scope code and
        // its name.
        _scopes = _counters
            .Where(c => c.Scope != null)
            .Select(c => new ScopeOption(c.Scope, c.Scope + " – " + c.ScopeName))
            .ToList();
        // Starts on the first counter, or on none when the list is empty. In that case _next is 1
        // and Save stays disabled.
        Select(_counters.FirstOrDefault());
        _nextOpen = true;
    }

    /// <summary>
    /// Scope strings are compared exactly. An unmatched value selects no counter.
    /// </summary>
    private void SelectScope(string scope) => Select(_counters.FirstOrDefault(c => c.Scope == scope));

    private void Select(DocumentCounterDto counter)
    {
        _counter = counter;
        _next = counter?.Next ?? 1;
        _allowGap = false;
    }

    /// <summary>
    /// Uses the saved format and symbol of _editing, not any pending edit, together with today's
    /// date and the selected counter's scope. The result is only a local display.
    /// </summary>
    private string Number(long counter) =>
        DocumentNumberFormat.Format(_editing.Format, _editing.Symbol, DateOnly.FromDateTime(DateTime.Today), counter, _counter?.Scope);

    private async Task SaveNextAsync()
    {
        _busy = true;
        try
        {
            // _counter is dereferenced without a null check. Save is disabled while _counter is
            // null, and that keeps this call from running without one.
            var request = new SaveDocumentCounterRequest
            {
                Scope = _counter.Scope,
                Period = _counter.Period,
                Next = _next,
                AllowGap = _allowGap,
            };
            if (await TryAsync(() => Api.PutAsync("api/admin/documents/" + _editing.Key + "/counter", request), "Common.Saved"))
            {
                _nextOpen = false;
            }
            // The grid is reloaded whether or not the save succeeded.
            await LoadAsync();
            // After a failed save the dialog is still open. Reopening refetches the counters and
            // selects the first one again, which resets _next and _allowGap.
            if (_nextOpen)
            {
                await OpenNextAsync(_editing);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task EditAsync(DocumentTypeDto type)
    {
        _editing = type;
        _enabled = type.Enabled;
        // Scope is left null so the dialog starts at "no change". The scope picker and Apart then
        // fall back to the saved scope.
        _model = new SaveDocumentTypeRequest { Symbol = type.Symbol, Format = type.Format, Period = type.Period };
        _values = type.Options.Where(o => !o.Fixed).ToDictionary(o => o.Key, o => o.Value);
        _open = true;
        // Previews the unchanged settings so the dialog opens with a next number and Save can be
        // enabled.
        await PreviewAsync();
    }

    private async Task ChangedAsync(System.Action change)
    {
        // The change is applied to _model before the preview is requested, so the preview always
        // sees the new value.
        change();
        await PreviewAsync();
    }

    private Task PreviewAsync() => TryAsync(async () =>
    {
        // If the request fails, _preview keeps its previous value.
        _preview = await Api.PostAsync<DocumentNumberPreview>("api/admin/documents/" + _editing.Key + "/preview", _model);
    }, null);

    private async Task SaveAsync()
    {
        var type = _editing;
        // Only non-fixed options whose value differs from the stored one are sent. For example,
        // toggling an option on and back off sends nothing for it.
        var changed = type.Options
            .Where(o => !o.Fixed && _values[o.Key] != o.Value)
            .ToDictionary(o => o.Key, o => _values[o.Key]);
        _busy = true;
        try
        {
            var saved = await TryAsync(async () =>
            {
                // Up to three requests run in sequence inside one TryAsync. The enabled flag goes
                // first, and only when the type can be disabled and the flag changed.
                // DocumentTypes.Update runs only after that request returns.
                if (type.CanDisable && _enabled != type.Enabled)
                {
                    await Api.PutAsync("api/admin/documents/" + type.Key + "/enabled", new SaveDocumentTypeEnabledRequest(_enabled));
                    DocumentTypes.Update(type.Key, _enabled);
                }
                // Sends _model only if symbol, format, period or the effective scope differs from
                // the saved values. A scope picked and then set back to the saved one counts as
                // unchanged.
                if (_model.Symbol != type.Symbol
                    || _model.Format != type.Format
                    || _model.Period != type.Period
                    || (_model.Scope ?? type.Scope) != type.Scope)
                {
                    await Api.PutAsync("api/admin/documents/" + type.Key, _model);
                }
                if (changed.Count > 0)
                {
                    await Api.PutAsync("api/admin/documents/" + type.Key + "/options", new SaveDocumentTypeOptionsRequest { Options = changed });
                }
            }, "Common.Saved");
            if (saved)
            {
                _open = false;
            }
            // The grid is reloaded even after a failed save. _editing is then pointed at the fresh
            // copy with the same key, so a still-open dialog shows current data, and it keeps the
            // old object if the key is gone.
            await LoadAsync();
            _editing = _types.FirstOrDefault(t => t.Key == type.Key) ?? type;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ResetAsync()
    {
        // Sends a DELETE for this type's key. On success the dialog closes and the grid reloads;
        // on failure the dialog stays open as it was.
        if (await TryAsync(() => Api.DeleteAsync("api/admin/documents/" + _editing.Key), "Common.Saved"))
        {
            _open = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Entry for the counter dialog's scope picker. Scope is the bound value and Text is the label
    /// shown.
    /// </summary>
    private sealed record ScopeOption(string Scope, string Text);
}
