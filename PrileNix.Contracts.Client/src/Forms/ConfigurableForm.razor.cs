/*
 * Builds a Blazor edit form at runtime from a FormViewDto: sections, optional tabs, a pinned strip
 * of fields, and one Syncfusion editor per field, bound either to a public property of the model
 * through reflection or to an entry in its custom-field dictionary. OnParametersSetAsync prepares
 * state in a fixed order: it binds an EditContext to the model, obtains the view, applies view and
 * edit permissions, restores the remembered tab and collapsed sections, then loads option lists
 * from endpoints. BuildRenderTree then lays everything out from VisibleSections and VisibleTabs,
 * which re-check conditions against the current model on each render. Editors read through Get and
 * its typed converters and write through Set, which notifies the EditContext so that custom-field
 * checks and the modified state follow each edit. Tab changes and section or panel toggles are
 * saved to IUiState under the form key.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Navigations;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Client.Forms;

/// <summary>
/// Renders a screen, dialog or filter from <see cref="FormViewDto"/>. Two ways to
/// supply the view:
/// - <see cref="View"/> if the caller already has it (from /api/views)
/// - <see cref="FormKey"/> and it fetches itself
/// </summary>
public class ConfigurableForm<TModel> : PluginComponentBase where TModel : class
{
    /// <summary>The key under which the side panel's collapsed state is remembered.</summary>
    private const string PanelKey = "$pinned";

    /// <summary>
    /// The view as drawn. When view permissions hide fields, it is a copy with those fields marked
    /// Hidden. It stays null until a view is given or fetched, and the form shows a loading message
    /// while it is null.
    /// </summary>
    private FormViewDto? _view;
    /// <summary>
    /// Rebuilt whenever a different model instance arrives, so validation messages and the modified
    /// state belong to one model instance.
    /// </summary>
    private EditContext? _context;
    /// <summary>
    /// Holds the required-field messages for custom fields, which FluentValidation would not report
    /// without a rule of its own.
    /// </summary>
    private ValidationMessageStore? _customMessages;
    /// <summary>
    /// The model instance the current EditContext was built for, compared by reference.
    /// </summary>
    private TModel? _boundModel;
    /// <summary>
    /// The form key last requested, so that re-rendering with the same key does not fetch the view
    /// again.
    /// </summary>
    private string? _loadedKey;
    /// <summary>
    /// An index into VisibleTabs, not into all tabs the view defines.
    /// </summary>
    private int _tab;
    /// <summary>
    /// The remember key whose stored state has already been loaded, so that stored state is read
    /// once per key.
    /// </summary>
    private string? _stateLoadedFor;
    /// <summary>
    /// The view whose permissions were last applied, compared by reference, so any new view
    /// instance gets its permissions checked again.
    /// </summary>
    private FormViewDto? _rulesOf;
    /// <summary>
    /// Section keys whose collapsed state is the reverse of their configured default, plus PanelKey
    /// when the side panel is collapsed. The whole set is replaced when remembered state loads.
    /// </summary>
    private HashSet<string> _toggled = [];
    /// <summary>
    /// Keys of fields the user may not edit; they are still shown, only read-only. Rebuilt each
    /// time permissions are applied.
    /// </summary>
    private readonly HashSet<string> _denied = [];
    /// <summary>
    /// Option lists cached by endpoint URL; an endpoint that already has an entry is not requested
    /// again.
    /// </summary>
    private readonly Dictionary<string, List<FormOptionDto>> _loadedOptions = [];

    /// <summary>
    /// The store where the open tab and the collapsed sections are remembered.
    /// </summary>
    [Inject] private IUiState State { get; set; } = null!;

    /// <summary>
    /// Used to fetch the view and as the remember key, but only while View is null.
    /// </summary>
    [Parameter] public string? FormKey { get; set; }
    /// <summary>
    /// When set, it replaces _view on every parameter pass and FormKey is not fetched.
    /// </summary>
    [Parameter] public FormViewDto? View { get; set; }
    /// <summary>
    /// A different instance, even one with equal values, rebinds the EditContext and drops its
    /// messages and modified state.
    /// </summary>
    [Parameter][EditorRequired] public TModel Model { get; set; } = null!;
    /// <summary>
    /// Raised by the EditForm only after validation passes.
    /// </summary>
    [Parameter] public EventCallback OnValidSubmit { get; set; }
    /// <summary>
    /// Wrapped in an actions container, which is left out when this is null.
    /// </summary>
    [Parameter] public RenderFragment? Buttons { get; set; }
    [Parameter] public RenderFragment? Extra { get; set; }

    /// <summary>
    /// How a fixed section is drawn. It lays out what belongs to the section inside
    /// its own frame.
    /// </summary>
    [Parameter] public RenderFragment<string>? FixedContent { get; set; }

    /// <summary>
    /// What a section has below its fields. Only sections that are not fixed.
    /// </summary>
    [Parameter] public RenderFragment<string>? SectionFooter { get; set; }

    /// <summary>
    /// Keys that must be drawn as read-only, even when the caller has permission to
    /// edit them. Used where the page already makes that decision.
    /// </summary>
    [Parameter] public IReadOnlyCollection<string>? ReadOnlyFields { get; set; }

    /// <summary>
    /// The whole form as <see langword="readonly"/>, when a detail view asks for it.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Draws a loading message until both the view and the EditContext exist. After that the layout
    /// is an EditForm holding the validator, a body with the pinned strip either above or beside
    /// the main column, the main column with its untabbed sections followed by the tab strip, then
    /// Extra and Buttons.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_view is null || _context is null)
        {
            // Both _view and _context must be ready, because the members below dereference them
            // without checks.
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Common.Loading"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<EditForm>(3);
        builder.AddComponentParameter(4, "EditContext", _context);
        // EditForm passes an EditContext to its callback; this wrapper ignores it and raises the
        // parameterless OnValidSubmit.
        builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
        builder.AddAttribute(6, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
        {
            // Adds validation of the model's own properties to the context; custom fields are
            // checked separately through the handlers attached when the model is bound.
            form.OpenComponent<FluentValidator<TModel>>(7);
            form.CloseComponent();
            form.OpenElement(8, "div");
            form.AddAttribute(9, "class", "app-form");
            form.OpenElement(10, "div");
            form.AddAttribute(11, "class", "app-form-body " + (InPanel ? "app-form-has-panel" : ""));
            // A strip placed at the side is drawn in the aside further down, so here it is drawn
            // only for other placements.
            if (PinnedShown && !InPanel)
            {
                form.OpenElement(12, "div");
                form.AddAttribute(13, "class", "app-form-pinned");
                form.AddContent(14, PinnedArea());
                form.CloseElement();
            }

            form.OpenElement(15, "div");
            form.AddAttribute(16, "class", "app-form-main");
            // Sections with no tab, or with a tab key the view does not define, are drawn above
            // the tabs. With no tabs at all, this is the whole screen.
            form.AddContent(17, Page(AboveTabs, false));
            // A tab is listed only if its condition is met and it has at least one visible
            // section; with none, no tab strip is drawn.
            if (VisibleTabs.Count > 0)
            {
                form.OpenComponent<SfTab>(18);
                form.AddComponentParameter(19, "CssClass", "app-form-tabs");
                // Init is requested so that every tab's content is built up front rather than when
                // it is first opened.
                form.AddComponentParameter(20, "LoadOn", ContentLoad.Init);
                form.AddComponentParameter(21, "SelectedItem", _tab);
                // Saves the new index so the same tab opens next time.
                form.AddComponentParameter(22, "SelectedItemChanged", EventCallback.Factory.Create<int>(this, OnTabChangedAsync));
                form.AddAttribute(23, "ChildContent", (RenderFragment)(tabs =>
                {
                    tabs.OpenComponent<TabItems>(24);
                    tabs.AddAttribute(25, "ChildContent", (RenderFragment)(items =>
                    {
                        foreach (var tab in VisibleTabs)
                        {
                            items.OpenComponent<TabItem>(26);
                            items.AddAttribute(27, "ChildContent", (RenderFragment)(header =>
                            {
                                header.OpenComponent<TabHeader>(28);
                                // Appends " !" when any section of the tab has validation
                                // messages, so errors on a tab that is not open are still flagged.
                                header.AddComponentParameter(29, "Text",
                                    FormText.Tab(L, tab) + (SectionsOf(tab).Any(HasErrors) ? " !" : ""));
                                // An icon name that FormIcons does not recognise gives no icon
                                // rather than a broken class.
                                header.AddComponentParameter(30, "IconCss",
                                    FormIcons.IsKnown(tab.Icon) ? "e-icons e-" + tab.Icon : null);
                                header.CloseComponent();
                            }));
                            items.AddAttribute(31, "ContentTemplate", (RenderFragment)(page =>
                                page.AddContent(32, Page(SectionsOf(tab), true))));
                            items.CloseComponent();
                        }
                    }));
                    tabs.CloseComponent();
                }));
                // The key joins each visible tab's key and localized title, e.g.
                // "main:Main|notes:Notes"; when a tab appears, disappears or is retitled, the key
                // changes and Blazor rebuilds the SfTab instead of updating it.
                form.SetKey(TabsKey);
                form.CloseComponent();
            }
            form.CloseElement();

            if (InPanel)
            {
                // The panel starts open; PanelKey in the toggled set means the user collapsed it.
                var collapsed = _toggled.Contains(PanelKey);
                form.OpenElement(33, "aside");
                form.AddAttribute(34, "class", "app-form-panel " + (collapsed ? "app-panel-collapsed" : ""));
                form.OpenElement(35, "button");
                form.AddAttribute(36, "type", "button");
                form.AddAttribute(37, "class", "app-panel-toggle");
                form.AddAttribute(38, "title", L["Forms.PanelToggle"].Value);
                // Reflects the collapsed state to assistive technology.
                form.AddAttribute(39, "aria-expanded", !collapsed);
                form.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(PanelKey)));
                // The arrow points the way the panel will move when clicked.
                form.AddContent(41, collapsed ? "◂" : "▸");
                form.CloseElement();
                // A collapsed panel keeps only its toggle button.
                if (!collapsed)
                    form.AddContent(42, PinnedArea());
                form.CloseElement();
            }
            // Closes the form body and then the outer form container.
            form.CloseElement();
            form.CloseElement();

            // Extra sits inside the EditForm, below the body and above the buttons.
            form.AddContent(43, Extra);
            if (Buttons is not null)
            {
                form.OpenElement(44, "div");
                form.AddAttribute(45, "class", "app-actions");
                form.AddContent(46, Buttons);
                form.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs its steps in order: bind the model, get the view, apply permissions, restore remembered
    /// state, clamp the tab, load options. Restoring state needs the view for clamping, and
    /// permissions must be applied before anything reads Hidden.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A reference check, so a parent that re-renders with the same model keeps its context and
        // edits.
        if (!ReferenceEquals(_boundModel, Model))
        {
            _boundModel = Model;
            _context = new EditContext(Model);
            _customMessages = new ValidationMessageStore(_context);
            // A full validation checks every custom field; these handlers belong to the new
            // context, so a replaced context takes its handlers with it.
            _context.OnValidationRequested += (_, _) => ValidateCustomFields(null);
            _context.OnFieldChanged += (_, args) =>
            {
                // FluentValidation checks a custom field only when there is a rule,
                // so a required flag on its own would be missed.
                if (CustomFieldKeys.TryParse(args.FieldIdentifier.FieldName, out string _))
                    ValidateCustomFields(args.FieldIdentifier.FieldName);
            };
        }

        // A given View wins on every pass; a fetch happens only while no View is given and the key
        // differs from the last one requested.
        if (View is not null)
            _view = View;
        else if (FormKey is not null && _loadedKey != FormKey)
        {
            _loadedKey = FormKey;
            // _loadedKey is set before the request, so a later pass with the same key does not
            // request it again.
            await TryAsync(async () => _view = await Api.GetAsync<FormViewDto>($"api/views/{FormKey}"));
        }

        // A field the server refuses to show must not be shown, even if _view holds it.
        // The same is true of one that is not editable, but there it stays visible.
        if (!ReferenceEquals(_rulesOf, _view))
        {
            // Edit permissions are checked one field at a time; a field that fails goes into
            // _denied and is drawn read-only.
            _denied.Clear();
            foreach (var field in _view?.Sections.SelectMany(s => s.Fields)
                .Where(f => f.Rules?.EditPermission is not null) ?? [])
            {
                if (!await HasPermissionAsync(field.Rules!.EditPermission))
                    _denied.Add(field.Key);
            }

            // Field keys are matched case-sensitively.
            var unseen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in _view?.Sections.SelectMany(s => s.Fields)
                .Where(f => f.Rules?.ViewPermission is not null) ?? [])
            {
                if (!await HasPermissionAsync(field.Rules!.ViewPermission))
                    unseen.Add(field.Key);
            }

            // A copy is made only when some field must be hidden. Record `with` expressions and
            // fresh lists leave the given or fetched view object unchanged.
            if (_view is not null && unseen.Count > 0)
            {
                _view = _view with
                {
                    Sections = _view.Sections
                        .Select(s => s with
                        {
                            Fields = s.Fields.Select(f => unseen.Contains(f.Key) ? f with { Hidden = true } : f).ToList()
                        })
                        .ToList()
                };
            }

            // When fields were hidden this stores the copy; on a later pass the View parameter
            // puts the original back, which differs by reference, so permissions are checked
            // again.
            _rulesOf = _view;
        }

        // Needs the remember key, and must come before the clamp below, which checks the restored
        // index.
        await LoadRememberedAsync();
        // A remembered index past the visible tabs falls back to the first; e.g. index 3 with two
        // visible tabs becomes 0.
        if (_view is not null && _tab >= VisibleTabs.Count)
            _tab = 0;

        // Each distinct endpoint named by any field, hidden or not, is requested. One that still
        // has no entry is requested again on the next pass.
        foreach (var endpoint in _view?.Sections.SelectMany(s => s.Fields)
                     .Select(f => f.OptionsEndpoint).OfType<string>().Distinct() ?? [])
        {
            if (_loadedOptions.ContainsKey(endpoint)) continue;
            await TryAsync(async () => _loadedOptions[endpoint] =
                (await Api.GetAsync<List<FormOptionDto>>(endpoint))!);
        }
    }

    /// <summary>
    /// The key the open tab and the collapsed sections are remembered under. A form
    /// given its view by the caller remembers nothing.
    /// </summary>
    private string? RememberKey => View is not null ? null : FormKey;

    /// <summary>The sections that have something to show and whose condition is met.</summary>
    private IEnumerable<FormSectionDto> VisibleSections => _view!.Sections
        .Where(s => (s.Fixed ? FixedContent is not null : s.Fields.Any(Shown)) && Met(s.VisibleWhen));

    /// <summary>
    /// True only if the view lists pinned fields and at least one of them exists as a data field
    /// and is not hidden.
    /// </summary>
    private bool PinnedShown => _view!.Pinned?.Fields is { Count: > 0 } fields && PinnedFields.Any();
    /// <summary>
    /// Side placement draws the strip in a collapsible aside instead of above the main column.
    /// </summary>
    private bool InPanel => PinnedShown && _view!.Pinned!.Placement == PinnedPlacement.Side;

    /// <summary>Every data field by key, to look up what the pinned list names.</summary>
    private Dictionary<string, FormFieldDto> AllFields => _view!.Sections.SelectMany(s => s.Fields)
        .Where(f => f.Element is null).GroupBy(f => f.Key).ToDictionary(g => g.Key, g => g.First());

    /// <summary>The pinned fields that exist, each with whether it is editable.</summary>
    private List<(FormFieldDto Field, bool Editable)> PinnedFields => (_view!.Pinned?.Fields ?? Array.Empty<PinnedField>())
        .Select(p => (Field: AllFields.GetValueOrDefault(p.Key), p.Editable))
        .Where(p => p.Field is not null && !p.Field.Hidden)
        .Select(p => (p.Field!, p.Editable))
        .ToList();

    /// <summary>Whether a field is drawn: it can be shown at all, and not where the strip already has it.</summary>
    private bool Shown(FormFieldDto field) => !field.Hidden
        && !(_view!.Pinned?.Fields.Any(p => p.Editable && p.Key == field.Key) ?? false);

    /// <summary>Whether a condition is met by what the form holds now.</summary>
    private bool Met(ViewCondition? condition)
    {
        // No condition counts as met.
        if (condition is null) return true;
        // A condition naming a key that is not a data field also counts as met, so an unknown key
        // never hides anything.
        if (!AllFields.TryGetValue(condition.FieldKey, out var field)) return true;
        // Checkboxes are compared as "true" or "false"; other fields by their invariant text, e.g.
        // a decimal 2.5 as "2.5".
        return condition.IsMet(field.Editor == FormEditor.Checkbox ? (Flag(field) ? "true" : "false") : Text(field));
    }

    /// <summary>
    /// The strip, wherever it is put.
    /// </summary>
    private RenderFragment PinnedArea() => builder =>
    {
        // Editable pinned fields get a full label and editor, and Shown keeps them out of their
        // sections so they are not drawn twice. Read-only pinned fields show a label with a
        // formatted value.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-pinned-fields");
        foreach (var (field, editable) in PinnedFields)
        {
            if (editable)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "app-field");
                builder.AddContent(4, Field(field, SectionLayout.Default));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "app-pinned-value");
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "app-label");
                builder.AddContent(9, FormText.Field(L, field));
                builder.CloseElement();
                // A checkbox value is shown as a yes or no badge rather than as text.
                if (field.Editor == FormEditor.Checkbox)
                {
                    builder.OpenComponent<YesNoBadge>(10);
                    builder.AddComponentParameter(11, "Value", Flag(field));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(12, "strong");
                    builder.AddContent(13, Display(field));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    };

    /// <summary>A finished value, for showing rather than for editing.</summary>
    private string Display(FormFieldDto field)
    {
        // Display uses the user's culture, unlike Text, which stays invariant for storage.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // A Select shows the label of the matching option; a stored value with no matching option
        // is shown as is, and an empty one falls through to the dash.
        var value = field.Editor switch
        {
            FormEditor.Checkbox => Flag(field) ? L["Common.Yes"].Value : L["Common.No"].Value,
            FormEditor.Number => Number(field)?.ToString("#,0.####", culture),
            FormEditor.Date => Date(field)?.ToString("d", culture),
            FormEditor.Select => Text(field) is { Length: > 0 } c
                ? Choices(field).FirstOrDefault(o => o.Value == c)?.Label ?? c : null,
            _ => Text(field)
        };
        // A null, empty or blank value shows as a dash. For example, a Number 1234.5 in en-US
        // reads "1,234.5", and a Select value with no matching option shows as stored.
        return string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    /// <summary>An entry that is not a field: a separator, a heading or a line of text.</summary>
    private RenderFragment Element(FormFieldDto element) => builder =>
    {
        // Any kind that is not a separator or a heading is drawn as a paragraph of text.
        switch (element.Element)
        {
            case FormElementKind.Separator:
                builder.AddMarkupContent(0, "<hr class=\"app-form-separator\">");
                break;
            case FormElementKind.Heading:
                builder.OpenElement(1, "h3");
                builder.AddAttribute(2, "class", "app-form-heading");
                builder.AddContent(3, FormText.Pick(L, element.Labels));
                builder.CloseElement();
                break;
            default:
                builder.OpenElement(4, "p");
                builder.AddAttribute(5, "class", "app-form-text");
                builder.AddContent(6, FormText.Pick(L, element.Labels));
                builder.CloseElement();
                break;
        }
    };

    /// <summary>What gives a section its look.</summary>
    private static string ToneClass(FormSectionDto section) =>
        (section.Layout?.Tone ?? SectionTone.None) is var tone && tone != SectionTone.None
            ? $"app-tone-{tone.ToString().ToLowerInvariant()}"
            : "";

    /// <summary>The keys of all tabs the view defines.</summary>
    private HashSet<string> TabKeys => _view!.Tabs.Select(t => t.Key).ToHashSet();

    /// <summary>The sections above the tabs, or the whole screen when there are none.</summary>
    private List<FormSectionDto> AboveTabs => VisibleSections
        .Where(s => s.Tab is null || !TabKeys.Contains(s.Tab)).ToList();

    /// <summary>
    /// Only matches on the tab key; whether the tab itself is visible is decided in VisibleTabs.
    /// </summary>
    private List<FormSectionDto> SectionsOf(FormTabDto tab) =>
        VisibleSections.Where(s => s.Tab == tab.Key).ToList();

    /// <summary>The tabs that are on offer and have something to show.</summary>
    private List<FormTabDto> VisibleTabs => _view!.Tabs
        .Where(t => Met(t.VisibleWhen) && SectionsOf(t).Count > 0).ToList();

    /// <summary>What the tab strip is keyed by, so a change of locale or of the set remounts it.</summary>
    private string TabsKey => string.Join("|", VisibleTabs.Select(t => $"{t.Key}:{FormText.Tab(L, t)}"));

    /// <summary>
    /// Each section becomes a fieldset whose legend toggles it, except the lone section of a tab,
    /// which is drawn plain.
    /// </summary>
    private RenderFragment Page(List<FormSectionDto> sections, bool inTab) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-form-page");
        foreach (var section in sections)
        {
            // The plain drawing applies only inside a tab, and only when that tab has exactly one
            // section.
            if (inTab && sections.Count == 1)
            {
                // A tab already has its own title and keeps to the width the page
                // gives it, so the section is just its fields and its footer.
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "app-form-section app-section-full " + ToneClass(section));
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "app-section-body");
                builder.AddContent(6, Body(section));
                builder.AddContent(7, Footer(section));
                builder.CloseElement();
                builder.CloseElement();
                continue;
            }

            // A section with validation messages is drawn open even when collapsed, so errors
            // cannot be hidden inside it.
            var closed = IsCollapsed(section) && !HasErrors(section);
            builder.OpenElement(8, "fieldset");
            builder.AddAttribute(9, "class",
                $"app-fieldset app-form-section app-section-{WidthClass(section)} {ToneClass(section)} {(closed ? "app-collapsed" : "")}");
            builder.OpenElement(10, "legend");
            builder.AddAttribute(11, "class", "app-collapsible");
            builder.AddAttribute(12, "title", L["Forms.Collapse"].Value);
            // Clicking the legend flips the section's entry in _toggled, which reverses its
            // configured default.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(section.Key)));
            builder.AddContent(14, FormText.Section(L, section));
            builder.CloseElement();
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "app-section-body");
            builder.AddContent(17, Body(section));
            builder.AddContent(18, Footer(section));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>What a section has at its foot. A fixed section draws that itself, inside its frame; here it needs laying out.</summary>
    private RenderFragment? Footer(FormSectionDto section) =>
        section.Fixed ? null : SectionFooter?.Invoke(section.Key);

    /// <summary>The fields of one section, in the shape chosen on them.</summary>
    private RenderFragment Body(FormSectionDto section)
    {
        // FixedContent is not null here, because VisibleSections admits a fixed section only when
        // it is set.
        if (section.Fixed) return FixedContent!(section.Key);

        // A section without its own layout uses the default one.
        var shape = section.Layout ?? SectionLayout.Default;
        // Hidden fields and editable pinned fields are dropped before grouping, so a joined field
        // whose predecessor was dropped joins the row before it instead.
        var rows = Rows(section.Fields.Where(Shown));
        // Flow, TwoColumns, or a grid for any other arrangement.
        return shape.Arrangement switch
        {
            SectionArrangement.Flow => builder =>
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "app-section-flow");
                foreach (var row in rows)
                {
                    // In Flow, a break is forced before an element and before a field marked
                    // NewRow.
                    if (row[0].NewRow || row[0].Element is not null)
                        builder.AddMarkupContent(2, "<div class=\"app-row-break\"></div>");
                    if (row[0].Element is not null)
                    {
                        builder.OpenElement(3, "div");
                        builder.AddAttribute(4, "class", "app-w-full");
                        builder.AddContent(5, Element(row[0]));
                        builder.CloseElement();
                    }
                    else if (row.Count > 1)
                    {
                        builder.OpenElement(6, "div");
                        builder.AddAttribute(7, "class", "app-field-row app-w-full");
                        builder.AddContent(8, Joined(row, shape));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(9, "div");
                        builder.AddAttribute(10, "class",
                            $"app-field {LabelClass(shape)} app-w-{(row[0].Width ?? FieldWidth.Medium).ToString().ToLowerInvariant()}");
                        builder.AddContent(11, Field(row[0], shape));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            },
            SectionArrangement.TwoColumns => builder =>
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "app-section-left");
                foreach (var row in rows)
                {
                    if (row[0].Element is not null)
                    {
                        builder.OpenElement(2, "div");
                        builder.AddContent(3, Element(row[0]));
                        builder.CloseElement();
                    }
                    else if (row.Count > 1)
                    {
                        builder.OpenElement(4, "div");
                        builder.AddAttribute(5, "class", "app-field-row");
                        builder.AddContent(6, Joined(row, shape));
                        builder.CloseElement();
                    }
                    else
                    {
                        // Two-column sections have no width or span classes; LabelClass puts their
                        // labels at the side.
                        builder.OpenElement(7, "div");
                        builder.AddAttribute(8, "class", "app-field " + LabelClass(shape));
                        builder.AddContent(9, Field(row[0], shape));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            },
            _ => builder =>
            {
                builder.OpenElement(0, "div");
                // The grid's column count comes straight from the layout.
                builder.AddAttribute(1, "class", $"app-section-grid app-cols-{shape.Columns}");
                foreach (var row in rows)
                {
                    if (row[0].Element is not null)
                    {
                        builder.OpenElement(2, "div");
                        builder.AddAttribute(3, "class", "app-row-full");
                        builder.AddContent(4, Element(row[0]));
                        builder.CloseElement();
                    }
                    else if (row.Count > 1)
                    {
                        builder.OpenElement(5, "div");
                        builder.AddAttribute(6, "class", "app-field-row app-row-full");
                        builder.AddContent(7, Joined(row, shape));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(8, "div");
                        builder.AddAttribute(9, "class",
                            $"app-field {LabelClass(shape)} app-fspan-{Math.Clamp(row[0].ColumnSpan, 1, shape.Columns)} {(row[0].NewRow ? "app-new-row" : "")}");
                        builder.AddContent(10, Field(row[0], shape));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
        };
    }

    /// <summary>
    /// Groups fields into rows: a field marked as joined goes on the row before it.
    /// <para>
    /// An element never joins: it is not a field and has no width.
    /// </para>
    /// </summary>
    private static List<List<FormFieldDto>> Rows(IEnumerable<FormFieldDto> fields)
    {
        // Rows builds rows in one pass: A, B joined, C, D joined gives [A, B] and [C, D]. A joined
        // first field, or one that follows an element, starts its own row.
        var rows = new List<List<FormFieldDto>>();
        foreach (var field in fields)
        {
            if (field.Joined && field.Element is null && rows.Count > 0
                && rows[^1][0].Element is null)
            {
                rows[^1].Add(field);
            }
            else
            {
                rows.Add([field]);
            }
        }
        return rows;
    }

    /// <summary>Fields side by side in one row, each as wide as its weight.</summary>
    private RenderFragment Joined(List<FormFieldDto> row, SectionLayout shape) => builder =>
    {
        foreach (var field in row)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-field " + LabelClass(shape));
            // The weight is clamped from 1 to 6 and used as the flex grow factor, e.g. weight 0
            // gives "flex: 1 1 0" and weight 9 gives "flex: 6 1 0".
            builder.AddAttribute(2, "style", $"flex: {Math.Clamp(field.Weight, 1, 6)} 1 0");
            builder.AddContent(3, Field(field, shape));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Where the labels sit; a two-column section always has them at the side.
    /// </summary>
    private static string LabelClass(SectionLayout shape) =>
        shape.Labels == FieldLabelPosition.Side || shape.Arrangement == SectionArrangement.TwoColumns
            ? $"app-field-left app-lw-{shape.LabelWidth.ToString().ToLowerInvariant()}"
            : shape.Labels == FieldLabelPosition.Inside
                ? "app-field-inside"
                : "";

    /// <summary>Label and control, so the label can also float inside the control.</summary>
    private RenderFragment Field(FormFieldDto field, SectionLayout shape)
    {
        // Required fields get " *" after the localized label.
        var label = FormText.Field(L, field) + (field.Required ? " *" : "");
        // Labels can float inside only outside two-column sections, matching LabelClass.
        var inside = shape.Labels == FieldLabelPosition.Inside
            && shape.Arrangement != SectionArrangement.TwoColumns;
        return builder =>
        {
            if (!inside)
            {
                builder.OpenElement(0, "label");
                builder.AddAttribute(1, "class", "app-label");
                builder.AddContent(2, label);
                builder.CloseElement();
            }
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "app-field-editor");
            // With labels inside, the label text goes to the editor as its floating label and no
            // label element is drawn.
            builder.AddContent(5, Editor(field, inside ? label : null));
            if (field.Help is { Count: > 0 })
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "app-field-help");
                builder.AddContent(8, FormText.Pick(L, field.Help));
                builder.CloseElement();
            }
            // Lists every message the context holds for this field, from the validator and from
            // the custom-field store alike.
            foreach (var message in _context!.GetValidationMessages(Identifier(field)))
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "validation-message");
                builder.AddContent(11, message);
                builder.CloseElement();
            }
            builder.CloseElement();
        };
    }

    /// <summary>Whether the server reported a problem in one of this section's fields.</summary>
    private bool HasErrors(FormSectionDto section) => _context is not null &&
        section.Fields.Any(f => !f.Hidden && _context.GetValidationMessages(Identifier(f)).Any());

    /// <summary>The width a section is drawn with.</summary>
    private static string WidthClass(FormSectionDto section) =>
        (section.Layout?.Width ?? SectionWidth.Normal).ToString().ToLowerInvariant();

    /// <summary>
    /// Exclusive or of the configured default and the user's toggle, e.g. configured collapsed and
    /// toggled gives open.
    /// </summary>
    private bool IsCollapsed(FormSectionDto section) =>
        (section.Layout?.Collapsed ?? false) ^ _toggled.Contains(section.Key);

    /// <summary>
    /// Restores what was remembered last time this form was opened.
    /// <para>
    /// Loaded once per key, and only where the form has a key of its own.
    /// </para>
    /// </summary>
    private async Task LoadRememberedAsync()
    {
        // A form without a remember key, or whose key is already loaded, keeps its in-memory
        // state.
        var key = RememberKey;
        if (key is null || _stateLoadedFor == key) return;
        _stateLoadedFor = key;

        // The store must be loaded before values are read from it.
        await State.EnsureLoadedAsync();
        // A missing value gives 0, and a negative one is raised to 0.
        _tab = Math.Max(0, State.Get<int?>(UiStateKeys.FormTab(key)) ?? 0);
        // Copied into a new set so later toggles change only this form's set.
        _toggled = [.. State.Get<List<string>>(UiStateKeys.FormCollapsed(key)) ?? []];
    }

    /// <summary>Remembers the tab this form is now opened on.</summary>
    private async Task OnTabChangedAsync(int index)
    {
        // Kept in memory even without a key; only saved when a remember key exists.
        _tab = index;
        if (RememberKey is { } key)
            await State.SetAsync(UiStateKeys.FormTab(key), index);
    }

    /// <summary>Reverses the remembered override of a section and remembers the result.</summary>
    private async Task ToggleAsync(string sectionKey)
    {
        // Remove returns false when the key was absent, and then it is added, so each call flips
        // membership.
        if (!_toggled.Remove(sectionKey)) _toggled.Add(sectionKey);
        // Saved in sorted order, so the same set is always stored the same way.
        if (RememberKey is { } key)
            await State.SetAsync(UiStateKeys.FormCollapsed(key), _toggled.Order().ToList());
    }

    /// <summary>Whether the user has touched the form since it was bound to its model.</summary>
    public bool IsModified => _context?.IsModified() ?? false;

    /// <summary>
    /// The field name is the view key, so custom-field keys act as field names too, which the
    /// OnFieldChanged handler relies on.
    /// </summary>
    private FieldIdentifier Identifier(FormFieldDto field) => new(Model, field.Key);

    /// <summary>Whether a field is drawn read-only.</summary>
    private bool IsReadOnly(FormFieldDto field) =>
        Disabled || _denied.Contains(field.Key) || ReadOnlyFields?.Contains(field.Key) == true;

    /// <summary>The editor to use for one field, as configured in the view.</summary>
    /// <param name="inside">When set, the editor shows this as its floating label,
    /// the way the site's text inputs always do.</param>
    private RenderFragment Editor(FormFieldDto field, string? inside = null)
    {
        // With an inside label the label floats; otherwise the placeholder is empty and never
        // floats.
        var floating = inside is null ? FloatLabelType.Never : FloatLabelType.Auto;
        return field.Editor switch
        {
            FormEditor.Number when field.Rules is { } rules => builder =>
            {
                // Without a minimum or maximum the limits fall back to the decimal range; a whole
                // number gets 0 decimals and format "0", otherwise up to 4 decimals.
                builder.OpenComponent<SfNumericTextBox<decimal?>>(0);
                builder.AddComponentParameter(1, "Value", Number(field));
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => Set(field, v)));
                builder.AddComponentParameter(3, "Enabled", !IsReadOnly(field));
                builder.AddComponentParameter(4, "ShowSpinButton", false);
                builder.AddComponentParameter(5, "Min", rules.Min ?? decimal.MinValue);
                builder.AddComponentParameter(6, "Max", rules.Max ?? decimal.MaxValue);
                builder.AddComponentParameter(7, "Decimals", rules.WholeNumber ? 0 : 4);
                builder.AddComponentParameter(8, "ValidateDecimalOnType", rules.WholeNumber);
                builder.AddComponentParameter(9, "Format", rules.WholeNumber ? "0" : "0.####");
                builder.AddComponentParameter(10, "Placeholder", inside);
                builder.AddComponentParameter(11, "FloatLabelType", floating);
                builder.CloseComponent();
            },
            FormEditor.Number => builder =>
            {
                // A number without rules uses the editor's own limits and format.
                builder.OpenComponent<SfNumericTextBox<decimal?>>(0);
                builder.AddComponentParameter(1, "Value", Number(field));
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => Set(field, v)));
                builder.AddComponentParameter(3, "Enabled", !IsReadOnly(field));
                builder.AddComponentParameter(4, "ShowSpinButton", false);
                builder.AddComponentParameter(5, "Placeholder", inside);
                builder.AddComponentParameter(6, "FloatLabelType", floating);
                builder.CloseComponent();
            },
            FormEditor.Date => builder =>
            {
                // Dates are bound as nullable DateTime; Set converts them for the target.
                builder.OpenComponent<SfDatePicker<DateTime?>>(0);
                builder.AddComponentParameter(1, "Value", Date(field));
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => Set(field, v)));
                builder.AddComponentParameter(3, "Enabled", !IsReadOnly(field));
                builder.AddComponentParameter(4, "Placeholder", inside);
                builder.AddComponentParameter(5, "FloatLabelType", floating);
                builder.CloseComponent();
            },
            FormEditor.Checkbox => builder =>
            {
                // The field's heading already labels it; restating the caption would double it.
                builder.OpenComponent<SfCheckBox<bool>>(0);
                // The checkbox uses Disabled rather than Enabled, hence no negation.
                builder.AddComponentParameter(1, "Checked", Flag(field));
                builder.AddComponentParameter(2, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Set(field, v)));
                builder.AddComponentParameter(3, "Disabled", IsReadOnly(field));
                // Shown only when labels sit inside; otherwise the label element above names the
                // checkbox.
                builder.AddComponentParameter(4, "Label", inside);
                builder.CloseComponent();
            },
            FormEditor.Select => builder =>
            {
                // Items are Choice records; the field settings below map their Value and Label.
                builder.OpenComponent<SfDropDownList<string, Choice>>(0);
                builder.AddComponentParameter(1, "DataSource", Choices(field));
                builder.AddComponentParameter(2, "Value", Text(field));
                builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(field, v)));
                builder.AddComponentParameter(4, "Enabled", !IsReadOnly(field));
                // The clear button is offered only for an optional, unlocked field that can hold
                // null: a custom field, or a nullable or reference property.
                builder.AddComponentParameter(5, "ShowClearButton",
                    !field.Required && !field.Locked && (field.IsCustom || IsNullable(field)));
                builder.AddComponentParameter(6, "Placeholder", inside);
                builder.AddComponentParameter(7, "FloatLabelType", floating);
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(settings =>
                {
                    settings.OpenComponent<DropDownListFieldSettings>(9);
                    settings.AddComponentParameter(10, "Value", "Value");
                    settings.AddComponentParameter(11, "Text", "Label");
                    settings.CloseComponent();
                }));
                builder.CloseComponent();
            },
            FormEditor.TextArea => builder =>
            {
                // Same as a plain text box, but multiline.
                builder.OpenComponent<SfTextBox>(0);
                builder.AddComponentParameter(1, "Multiline", true);
                builder.AddComponentParameter(2, "Value", Text(field));
                builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(field, v)));
                builder.AddComponentParameter(4, "Enabled", !IsReadOnly(field));
                builder.AddComponentParameter(5, "Placeholder", inside);
                builder.AddComponentParameter(6, "FloatLabelType", floating);
                builder.CloseComponent();
            },
            _ => builder =>
            {
                // Any other editor kind is a single-line text box.
                builder.OpenComponent<SfTextBox>(0);
                builder.AddComponentParameter(1, "Value", Text(field));
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(field, v)));
                builder.AddComponentParameter(3, "Enabled", !IsReadOnly(field));
                builder.AddComponentParameter(4, "Placeholder", inside);
                builder.AddComponentParameter(5, "FloatLabelType", floating);
                builder.CloseComponent();
            }
        };
    }

    /// <summary>
    /// Choices come from the endpoint cache, empty until loaded, or else from the field's static
    /// options.
    /// </summary>
    private List<Choice> Choices(FormFieldDto field)
    {
        var options = field.OptionsEndpoint is not null
            ? _loadedOptions.GetValueOrDefault(field.OptionsEndpoint) ?? []
            : (IReadOnlyList<FormOptionDto>)(field.Options ?? Array.Empty<FormOptionDto>());

        var choices = options.Select(o => new Choice(o.Value, FormText.Option(L, o))).ToList();

        var current = Text(field);
        // Keeps the current value selectable when it is missing from the options, e.g. a stored
        // "X" not on offer adds ("X", "X").
        if (current is { Length: > 0 } && choices.All(c => c.Value != current))
            choices.Add(new Choice(current, current));
        return choices;
    }

    /// <summary>
    /// Returns null for a model without custom fields, for a missing custom entry, and for a key
    /// that names no public property.
    /// </summary>
    private object? Get(FormFieldDto field)
    {
        // A Custom field is one the user created and lives in the entity's dictionary,
        // not in a property of its own.
        if (CustomFieldKeys.TryParse(field.Key, out var column))
        {
            return Model is IHasCustomFields carrier && carrier.CustomFields.TryGetValue(column, out var raw)
                ? raw
                : null;
        }

        // Reads the public instance property named by the key.
        return Property(field)?.GetValue(Model);
    }

    /// <remarks>
    /// A fixed culture for numbers and dates kept as text, so a stored value reads the
    /// same whatever the user's culture.
    /// </remarks>
    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Invariant text, e.g. decimal 1234.5 gives "1234.5" in any culture; other formattable values
    /// also use the invariant culture.
    /// </summary>
    private string? Text(FormFieldDto field) => Get(field) switch
    {
        null => null,
        string s => s,
        decimal d => d.ToString("0.####", Invariant),
        IFormattable f => f.ToString(null, Invariant),
        var other => other.ToString()
    };

    /// <summary>
    /// Numeric types are widened to decimal. A string is parsed invariantly with Float, so "1.5e3"
    /// gives 1500 and "1,234" gives null.
    /// </summary>
    private decimal? Number(FormFieldDto field) => Get(field) switch
    {
        decimal d => d,
        int i => i,
        long l => l,
        double d => (decimal)d,
        string s when decimal.TryParse(s, System.Globalization.NumberStyles.Float, Invariant, out var v) => v,
        _ => null
    };

    /// <summary>
    /// A DateTimeOffset is converted to local time, and DateOnly or "yyyy-MM-dd" text becomes
    /// midnight of that day.
    /// </summary>
    private DateTime? Date(FormFieldDto field) => Get(field) switch
    {
        DateTime d => d,
        DateTimeOffset d => d.LocalDateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        // The form's fields travel as "yyyy-MM-dd"; parsing them with the date format
        // would lose them in a culture that abbreviates it.
        string s when DateOnly.TryParseExact(s, "yyyy-MM-dd", Invariant,
            System.Globalization.DateTimeStyles.None, out var d) => d.ToDateTime(TimeOnly.MinValue),
        _ => null
    };

    /// <summary>
    /// Text counts as true only when it parses as a boolean true, case-insensitively; anything else
    /// is false.
    /// </summary>
    private bool Flag(FormFieldDto field) => Get(field) switch
    {
        bool b => b,
        string s => bool.TryParse(s, out var v) && v,
        _ => false
    };

    /// <summary>
    /// A custom field stores text: a date as "yyyy-MM-dd", a bool as "true" or "false", a number
    /// invariantly, e.g. 2.5 as "2.5". A property receives the value converted to its own type.
    /// </summary>
    private void Set(FormFieldDto field, object? value)
    {
        if (CustomFieldKeys.TryParse(field.Key, out var column))
        {
            if (Model is IHasCustomFields carrier)
                carrier.CustomFields[column] = value switch
                {
                    null => null,
                    DateTime d => d.ToString("yyyy-MM-dd", Invariant),
                    bool b => b ? "true" : "false",
                    IFormattable f => f.ToString(null, Invariant),
                    var other => other.ToString()
                };
        }
        else if (Property(field) is { CanWrite: true } prop)
        {
            prop.SetValue(Model, Convert(value, prop.PropertyType));
        }

        // Notifying triggers the custom-field check in the OnFieldChanged handler and marks the
        // context modified.
        _context!.NotifyFieldChanged(Identifier(field));
    }

    /// <summary>
    /// Converts an editor value to a property type, unwrapping Nullable first.
    /// </summary>
    private static object? Convert(object? value, Type target)
    {
        var t = Nullable.GetUnderlyingType(target) ?? target;
        // Null becomes the default of a non-nullable value type, e.g. 0 for int, and stays null
        // otherwise.
        if (value is null)
            return t.IsValueType && Nullable.GetUnderlyingType(target) is null
                ? Activator.CreateInstance(t)
                : null;

        if (t == typeof(DateTimeOffset) && value is DateTime dt)
            return new DateTimeOffset(dt);
        // Only text is parsed as a Guid; unparseable text gives null for Guid? and Guid.Empty for
        // Guid.
        if (t == typeof(Guid))
        {
            if (value is string s && Guid.TryParse(s, out var g)) return g;
            return Nullable.GetUnderlyingType(target) is not null ? null : Guid.Empty;
        }
        // The time part is dropped.
        if (t == typeof(DateOnly) && value is DateTime d)
            return DateOnly.FromDateTime(d);
        // Enums are parsed from text ignoring case; anything else becomes the enum's zero value.
        if (t.IsEnum)
            return value is string s && Enum.TryParse(t, s, true, out var e) ? e : Activator.CreateInstance(t);

        // A value already of the target type is returned as is; otherwise it is converted
        // invariantly, e.g. decimal 3 to int 3.
        return t.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, t, Invariant);
    }

    /// <summary>
    /// False when no property matches, so such a field never offers a clear button on that account.
    /// </summary>
    private bool IsNullable(FormFieldDto field)
    {
        var prop = Property(field);
        return prop is not null && (Nullable.GetUnderlyingType(prop.PropertyType) is not null || !prop.PropertyType.IsValueType);
    }

    /// <summary>
    /// Looks up a public instance property with exactly the key's name.
    /// </summary>
    private PropertyInfo? Property(FormFieldDto field)
        => typeof(TModel).GetProperty(field.Key, BindingFlags.Public | BindingFlags.Instance);

    /// <summary>
    /// Checks that each required custom field - all of them, or only the one given -
    /// holds a value.
    /// </summary>
    private void ValidateCustomFields(string? onlyKey)
    {
        // Does nothing until the view and the context exist.
        if (_view is null || _customMessages is null || _context is null) return;
        // A null key checks every custom field, as on submit; a key checks just the field that
        // changed.
        foreach (var field in _view.Sections.SelectMany(s => s.Fields).Where(f => f.IsCustom
                && (onlyKey is null || f.Key == onlyKey)))
        {
            // The old message is cleared first, so a field that now holds a value loses it.
            _customMessages.Clear(Identifier(field));
            // A message is added only for a required field that is not hidden, sits in a section
            // whose condition is met, and holds blank text.
            if (field.Required && !field.Hidden
                && _view.Sections.Any(s => s.Fields.Contains(field) && Met(s.VisibleWhen))
                && string.IsNullOrWhiteSpace(Text(field)))
                _customMessages.Add(Identifier(field), L["Validation.Required"]);
        }
        // Tells the form the messages changed so they redraw.
        _context.NotifyValidationStateChanged();
    }

    /// <summary>
    /// The item a dropdown shows: the stored value and its localized label.
    /// </summary>
    private sealed record Choice(string Value, string Label);
}
