/*
 * Admin page for building dashboards: it loads dashboards, groups, widget definitions and a
 * factory layout from api/admin/dashboard, lets the user pick one dashboard, and edits a JSON deep
 * copy of its layout in a DashboardGrid alongside name, audience, order and refresh settings.
 * Picking a dashboard fills _request, _groups and _draft; the grid and the side panel then change
 * _draft, and Save sends all three with a PUT and reloads. Adding, removing, selecting, saving and
 * exporting first call SyncAsync so the grid's on-screen positions are written back into _draft.
 * New dashboards come from a modal dialog, and layouts can be exported to and imported from a JSON
 * file, with the server returning what survives an import.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using PrileNix.Client.Layout;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Settings;
using PrileNix.Contracts.Dashboard;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// The page is reachable at /admin/dashboard, and only under the named permission policy.
/// </summary>
[Authorize(Policy = "Permission:core.dashboard.manage"), Route("/admin/dashboard")]
public class Dashboard : PluginComponentBase
{
    /// <summary>
    /// Used only by ExportAsync to hand the JSON to a browser-side download function.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Starten: tom, fabriksoppsettet eller i bruk av et eksisterende dashbord.</summary>
    private const string StartEmpty = "empty";
    /// <summary>
    /// These two values share the start picker with dashboard ids in string form, so CreateAsync
    /// matches them first and treats any other value as an id.
    /// </summary>
    private const string StartFactory = "factory";

    /// <summary>Stor nok for ethvert dashbord.</summary>
    private const int MaxImportBytes = 256 * 1024;
    /// <summary>
    /// A copy of the API serializer options with indentation on, so exported files are readable
    /// while property naming stays the same as on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJson = new(ApiJson.Options) { WriteIndented = true };

    /// <summary>
    /// Admin bundle from the server; null until the first load succeeds, and the page renders only
    /// its title and the dialog while it is null.
    /// </summary>
    private DashboardAdminDto? _admin;
    /// <summary>
    /// The dashboard picked in the drop-down, always an entry of _admin.Dashboards or null.
    /// </summary>
    private DashboardDto? _selected;
    /// <summary>
    /// Working copy of the selected layout that the grid and side panel edit; nothing reaches the
    /// server until SaveAsync.
    /// </summary>
    private DashboardLayout? _draft;
    /// <summary>
    /// Name, audience and order being edited; GroupIds and Layout are filled in only at save time.
    /// </summary>
    private SaveDashboardRequest _request = new();
    /// <summary>
    /// Group ids bound to the multi-select, kept apart from _request and copied into it on save.
    /// </summary>
    private Guid[] _groups = [];
    /// <summary>
    /// Captured reference to the rendered grid; null until the grid has rendered, so every call on
    /// it is null-conditional.
    /// </summary>
    private DashboardGrid? _grid;
    /// <summary>
    /// Id of the panel whose settings show in the side bar; cleared whenever the draft is replaced.
    /// </summary>
    private string? _selectedItem;
    /// <summary>
    /// Bumped by the refresh button and passed to the grid as RefreshVersion; the layout itself is
    /// not touched.
    /// </summary>
    private int _version;
    private bool _newOpen;
    private string _newName = "";
    private string _newStart = StartFactory;   // "factory" | "empty" | <dashbord-id>
    /// <summary>
    /// Looks the selected id up in the current draft, so it becomes null if the item was removed or
    /// the draft replaced.
    /// </summary>
    private DashboardItem? Selected => _draft?.Items.FirstOrDefault(i => i.Id == _selectedItem);
    /// <summary>
    /// Factory first, then empty, then one copy option per existing dashboard whose value is its id
    /// as a string; it is rebuilt on each render, so newly loaded dashboards appear at once.
    /// </summary>
    private List<SelectOption<string>> StartOptions => [
        new(StartFactory, L["DashboardAdmin.StartFactory"]),
        new(StartEmpty, L["DashboardAdmin.StartEmpty"]),
        .. _admin!.Dashboards.Select(d => new SelectOption<string>(d.Id.ToString(),
            L["DashboardAdmin.StartCopy", d.Name])),
    ];

    /// <summary>
    /// The render tree is built by hand, and the sequence numbers must stay fixed and unique in
    /// each builder for Blazor's diffing to match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, (string)L["DashboardAdmin.Title"])));
        builder.CloseComponent();
        builder.OpenElement(3, "h1");
        builder.AddContent(4, (string)L["DashboardAdmin.Title"]);
        builder.CloseElement();

        if (_admin is not null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "app-toolbar");
            builder.OpenElement(7, "label");
            builder.AddContent(8, (string)L["DashboardAdmin.Dashboard"]);
            builder.CloseElement();
            // Changing the drop-down calls SelectAsync, which replaces the draft with the other
            // dashboard's saved layout, so unsaved edits are dropped.
            builder.OpenComponent<SfDropDownList<Guid?, DashboardDto>>(9);
            builder.AddComponentParameter(10, "DataSource", _admin.Dashboards);
            builder.AddComponentParameter(11, "Value", _selected?.Id);
            builder.AddComponentParameter(12, "Width", "300px");
            builder.AddComponentParameter(13, "Placeholder", L["DashboardAdmin.NoDashboards"].Value);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DropDownListFieldSettings>(15);
                b.AddComponentParameter(16, "Value", "Id");
                b.AddComponentParameter(17, "Text", "Name");
                b.CloseComponent();
                b.OpenComponent<DropDownListEvents<Guid?, DashboardDto>>(18);
                b.AddComponentParameter(19, "ValueChange", EventCallback.Factory.Create<ChangeEventArgs<Guid?, DashboardDto>>(this,
                    args => SelectAsync(args.Value)));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.OpenComponent<SfButton>(20);
            builder.AddComponentParameter(21, "CssClass", "e-primary");
            builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => b.AddContent(24, (string)L["DashboardAdmin.New"])));
            builder.CloseComponent();
            // Delete is offered only while a dashboard is selected, because DeleteAsync uses
            // _selected's id.
            if (_selected is not null)
            {
                builder.OpenComponent<SfButton>(25);
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(b => b.AddContent(28, (string)L["DashboardAdmin.Delete"])));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Without a selection or a draft the settings, toolbar and editor are replaced by a
            // single hint.
            if (_selected is null || _draft is null)
            {
                builder.OpenElement(29, "p");
                builder.AddAttribute(30, "class", "app-message");
                builder.AddContent(31, (string)L["DashboardAdmin.NoneHint"]);
                builder.CloseElement();
            }
            else
            {
                // -- innstillinger
                builder.OpenElement(32, "fieldset");
                builder.AddAttribute(33, "class", "app-fieldset");
                builder.OpenElement(34, "legend");
                builder.AddContent(35, (string)L["DashboardAdmin.Settings"]);
                builder.CloseElement();
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "app-dashboard-settings");

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "app-field");
                builder.OpenElement(40, "label");
                builder.AddAttribute(41, "class", "app-label");
                builder.AddContent(42, (string)L["Common.Name"]);
                builder.CloseElement();
                builder.OpenComponent<SfTextBox>(43);
                builder.AddComponentParameter(44, "Value", _request.Name);
                builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _request.Name = v));
                builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => _request.Name));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "app-field");
                builder.OpenElement(49, "label");
                builder.AddAttribute(50, "class", "app-label");
                builder.AddContent(51, (string)L["DashboardAdmin.Audience"]);
                builder.CloseElement();
                builder.OpenComponent<SfCheckBox<bool>>(52);
                builder.AddComponentParameter(53, "Label", (string)L["DashboardAdmin.ForEveryone"]);
                // The audience check box and the group list work together: checking it disables
                // the group picker, but _groups keeps its values and SaveAsync still sends them.
                builder.AddComponentParameter(54, "Checked", _request.ForEveryone);
                builder.AddComponentParameter(55, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _request.ForEveryone = v));
                builder.AddComponentParameter(56, "CheckedExpression", (Expression<Func<bool>>)(() => _request.ForEveryone));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "app-field");
                builder.OpenElement(59, "label");
                builder.AddAttribute(60, "class", "app-label");
                builder.AddContent(61, (string)L["DashboardAdmin.Groups"]);
                builder.CloseElement();
                builder.OpenComponent<SfMultiSelect<Guid[], DashboardGroupDto>>(62);
                builder.AddComponentParameter(63, "DataSource", _admin.Groups);
                builder.AddComponentParameter(64, "Mode", VisualMode.Box);
                builder.AddComponentParameter(65, "Enabled", !_request.ForEveryone);
                builder.AddComponentParameter(66, "Placeholder", L["DashboardAdmin.ChooseGroups"].Value);
                builder.AddComponentParameter(67, "Value", _groups);
                builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<Guid[]>(this, v => _groups = v));
                builder.AddComponentParameter(69, "ValueExpression", (Expression<Func<Guid[]>>)(() => _groups));
                builder.AddAttribute(70, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MultiSelectFieldSettings>(71);
                    b.AddComponentParameter(72, "Value", "Id");
                    b.AddComponentParameter(73, "Text", "Name");
                    b.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "app-field");
                builder.OpenElement(76, "label");
                builder.AddAttribute(77, "class", "app-label");
                builder.AddContent(78, (string)L["Company.Order"]);
                builder.CloseElement();
                builder.OpenComponent<SfNumericTextBox<int>>(79);
                builder.AddComponentParameter(80, "Format", "n0");
                builder.AddComponentParameter(81, "Width", "110px");
                builder.AddComponentParameter(82, "Value", _request.Order);
                builder.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _request.Order = v));
                builder.AddComponentParameter(84, "ValueExpression", (Expression<Func<int>>)(() => _request.Order));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "app-field");
                builder.OpenElement(87, "label");
                builder.AddAttribute(88, "class", "app-label");
                builder.AddContent(89, (string)L["DashboardAdmin.RefreshMinutes"]);
                builder.CloseElement();
                builder.OpenComponent<SfNumericTextBox<int>>(90);
                // Refresh minutes are bounded 0 to 1440 and bound to _draft rather than _request,
                // so they travel inside the layout on save.
                builder.AddComponentParameter(91, "Min", 0);
                builder.AddComponentParameter(92, "Max", 1440);
                builder.AddComponentParameter(93, "Format", "n0");
                builder.AddComponentParameter(94, "Width", "110px");
                builder.AddComponentParameter(95, "Value", _draft.RefreshMinutes);
                builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _draft!.RefreshMinutes = v));
                builder.AddComponentParameter(97, "ValueExpression", (Expression<Func<int>>)(() => _draft!.RefreshMinutes));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // -- verktøylinje
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "app-toolbar");
                builder.OpenComponent<SfButton>(100);
                builder.AddComponentParameter(101, "CssClass", "e-primary");
                builder.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddAttribute(103, "ChildContent", (RenderFragment)(b => b.AddContent(104, (string)L["DashboardAdmin.Save"])));
                builder.CloseComponent();
                builder.OpenComponent<SfButton>(105);
                builder.AddComponentParameter(106, "CssClass", "e-flat");
                // Loads a copy of the factory layout into the draft only; name, audience, groups
                // and order stay, and nothing is stored until Save.
                builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => LoadDraftAsync(_admin!.Factory)));
                builder.AddAttribute(108, "ChildContent", (RenderFragment)(b => b.AddContent(109, (string)L["DashboardAdmin.LoadFactory"])));
                builder.CloseComponent();
                builder.OpenComponent<SfButton>(110);
                builder.AddComponentParameter(111, "CssClass", "e-flat");
                // Only raises _version, which changes the grid's RefreshVersion parameter on the
                // next render.
                builder.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _version++; }));
                builder.AddAttribute(113, "ChildContent", (RenderFragment)(b => b.AddContent(114, (string)L["Dashboard.Refresh"])));
                builder.CloseComponent();
                builder.OpenComponent<SfButton>(115);
                builder.AddComponentParameter(116, "CssClass", "e-flat");
                builder.AddComponentParameter(117, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
                builder.AddAttribute(118, "ChildContent", (RenderFragment)(b => b.AddContent(119, (string)L["Views.Export"])));
                builder.CloseComponent();
                builder.OpenElement(120, "label");
                builder.AddAttribute(121, "class", "e-btn e-flat app-file-button");
                builder.AddContent(122, (string)L["Views.Import"]);
                // The InputFile sits inside a label styled as a button, so clicking the label
                // opens the file picker.
                builder.OpenComponent<InputFile>(123);
                builder.AddComponentParameter(124, "accept", ".json,application/json");
                builder.AddComponentParameter(125, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportAsync));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                // -- redigering
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "app-dashboard-editor");
                builder.OpenElement(128, "aside");
                builder.AddAttribute(129, "class", "app-dashboard-side");
                // The panel editor needs both the selected item and a widget definition for its
                // key; if the key is not found in _admin.Widgets, the catalog shows instead.
                var item = Selected;
                var widget = item is null ? null : Widget(item.Widget);
                if (item is not null && widget is not null)
                {
                    builder.OpenElement(130, "h2");
                    builder.AddContent(131, (string)L[widget.TitleKey]);
                    builder.CloseElement();
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "app-field");
                    builder.OpenElement(134, "label");
                    builder.AddAttribute(135, "class", "app-label");
                    builder.AddContent(136, (string)L["DashboardAdmin.PanelTitle"]);
                    builder.CloseElement();
                    builder.OpenComponent<SfTextBox>(137);
                    builder.AddComponentParameter(138, "Placeholder", (string)L[widget.TitleKey]);
                    builder.AddComponentParameter(139, "Value", item.Title);
                    builder.AddComponentParameter(140, "ValueChanged", EventCallback.Factory.Create<string>(this, v => item.Title = v));
                    builder.AddComponentParameter(141, "ValueExpression", (Expression<Func<string>>)(() => item.Title));
                    builder.CloseComponent();
                    builder.CloseElement();
                    // The callback only re-renders the page; the values it works on are the item's
                    // own Parameters dictionary.
                    builder.OpenComponent<ParameterEditor>(142);
                    builder.AddComponentParameter(143, "Definitions", widget.Parameters);
                    builder.AddComponentParameter(144, "Values", item.Parameters);
                    builder.AddComponentParameter(145, "ValuesChanged", EventCallback.Factory.Create(this, StateHasChanged));
                    builder.CloseComponent();
                    builder.OpenComponent<SfButton>(146);
                    builder.AddComponentParameter(147, "CssClass", "e-flat");
                    // Closing just clears the selection, which switches the side bar back to the
                    // catalog.
                    builder.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedItem = null; }));
                    builder.AddAttribute(149, "ChildContent", (RenderFragment)(b => b.AddContent(150, (string)L["Common.Close"])));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(151, "h2");
                    builder.AddContent(152, (string)L["DashboardAdmin.Catalog"]);
                    builder.CloseElement();
                    // Ordinary widgets are listed first; the shortcut section and its hint appear
                    // only when at least one widget has a Shortcut.
                    builder.AddContent(153, Catalog(_admin.Widgets.Where(w => w.Shortcut is null)));
                    if (_admin.Widgets.Any(w => w.Shortcut is not null))
                    {
                        builder.OpenElement(154, "h2");
                        builder.AddContent(155, (string)L["DashboardAdmin.Shortcuts"]);
                        builder.CloseElement();
                        builder.OpenElement(156, "p");
                        builder.AddAttribute(157, "class", "app-message");
                        builder.AddContent(158, (string)L["DashboardAdmin.ShortcutsHint"]);
                        builder.CloseElement();
                        builder.AddContent(159, Catalog(_admin.Widgets.Where(w => w.Shortcut is not null)));
                    }
                }
                builder.CloseElement();

                builder.OpenElement(160, "section");
                builder.AddAttribute(161, "class", "app-dashboard-preview");
                // The empty message is shown above the grid, and the grid is still rendered so the
                // first added panel has somewhere to go.
                if (_draft.Items.Count == 0)
                {
                    builder.OpenElement(162, "p");
                    builder.AddAttribute(163, "class", "app-message");
                    builder.AddContent(164, (string)L["DashboardAdmin.Empty"]);
                    builder.CloseElement();
                }
                builder.OpenComponent<DashboardGrid>(165);
                builder.AddComponentParameter(166, "Layout", _draft);
                builder.AddComponentParameter(167, "Widgets", _admin.Widgets);
                builder.AddComponentParameter(168, "RefreshVersion", _version);
                builder.AddComponentParameter(169, "Editable", true);
                builder.AddComponentParameter(170, "SelectedId", _selectedItem);
                builder.AddComponentParameter(171, "OnConfigure", EventCallback.Factory.Create<string>(this, SelectItemAsync));
                builder.AddComponentParameter(172, "OnRemove", EventCallback.Factory.Create<string>(this, RemoveAsync));
                // The reference is captured after the grid renders, which is why the draft-loading
                // and editing methods tolerate a null _grid.
                builder.AddComponentReferenceCapture(173, v => _grid = (DashboardGrid)v);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // -- dialog for nytt dashbord
        builder.OpenComponent<SfDialog>(174);
        builder.AddComponentParameter(175, "IsModal", true);
        builder.AddComponentParameter(176, "Width", "440px");
        builder.AddComponentParameter(177, "ShowCloseIcon", true);
        builder.AddComponentParameter(178, "Visible", _newOpen);
        builder.AddComponentParameter(179, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _newOpen = v));
        builder.AddAttribute(180, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(181);
            dialog.AddAttribute(182, "Header", (RenderFragment)(b => b.AddContent(183, (string)L["DashboardAdmin.New"])));
            dialog.AddAttribute(184, "Content", (RenderFragment)(b =>
            {
                b.OpenElement(185, "div");
                b.AddAttribute(186, "class", "app-field");
                b.OpenElement(187, "label");
                b.AddAttribute(188, "class", "app-label");
                b.AddContent(189, (string)L["Common.Name"]);
                b.CloseElement();
                b.OpenComponent<SfTextBox>(190);
                b.AddComponentParameter(191, "Value", _newName);
                b.AddComponentParameter(192, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _newName = v));
                b.AddComponentParameter(193, "ValueExpression", (Expression<Func<string>>)(() => _newName));
                b.CloseComponent();
                b.CloseElement();
                b.OpenElement(194, "div");
                b.AddAttribute(195, "class", "app-field");
                b.OpenElement(196, "label");
                b.AddAttribute(197, "class", "app-label");
                b.AddContent(198, (string)L["DashboardAdmin.StartFrom"]);
                b.CloseElement();
                b.OpenComponent<SfDropDownList<string, SelectOption<string>>>(199);
                b.AddComponentParameter(200, "DataSource", StartOptions);
                b.AddComponentParameter(201, "Value", _newStart);
                b.AddComponentParameter(202, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _newStart = v));
                b.AddComponentParameter(203, "ValueExpression", (Expression<Func<string>>)(() => _newStart));
                b.AddAttribute(204, "ChildContent", (RenderFragment)(f =>
                {
                    f.OpenComponent<DropDownListFieldSettings>(205);
                    f.AddComponentParameter(206, "Value", "Value");
                    f.AddComponentParameter(207, "Text", "Text");
                    f.CloseComponent();
                }));
                b.CloseComponent();
                b.CloseElement();
                b.OpenElement(208, "p");
                b.AddAttribute(209, "class", "app-message");
                b.AddContent(210, (string)L["DashboardAdmin.NewHint"]);
                b.CloseElement();
            }));
            dialog.AddAttribute(211, "FooterTemplate", (RenderFragment)(b =>
            {
                b.OpenComponent<SfButton>(212);
                b.AddComponentParameter(213, "CssClass", "e-primary");
                b.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
                b.AddAttribute(215, "ChildContent", (RenderFragment)(c => c.AddContent(216, (string)L["Common.Add"])));
                b.CloseComponent();
                b.OpenComponent<SfButton>(217);
                b.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newOpen = false; }));
                b.AddAttribute(219, "ChildContent", (RenderFragment)(c => c.AddContent(220, (string)L["Common.Cancel"])));
                b.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the admin bundle and selects the first dashboard, if any, once the component is
    /// created.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAdminAsync();

    private async Task LoadAdminAsync(Guid? select = null)
    {
        // On a failed load the method stops, so _admin keeps its previous value and the selection
        // is left alone.
        if (!await TryAsync(async () => _admin = await Api.GetAsync<DashboardAdminDto>("api/admin/dashboard")))
            return;
        // The id to select is chosen in order: the explicit argument, the current selection, then
        // the first dashboard; with no dashboards this passes null and SelectAsync clears the
        // draft.
        await SelectAsync(select ?? _selected?.Id ?? _admin!.Dashboards.FirstOrDefault()?.Id);
    }

    private async Task SelectAsync(Guid? id)
    {
        // An id that is no longer in the list, such as a just-deleted one, yields null here and
        // leads to the empty state below.
        _selected = _admin!.Dashboards.FirstOrDefault(d => d.Id == id);
        _selectedItem = null;
        if (_selected is null)
        {
            _draft = null;
            return;
        }
        // A fresh request is built from the DTO so that edits on the form never change _admin's
        // copy until a save reloads it.
        _request = new SaveDashboardRequest { Name = _selected.Name, ForEveryone = _selected.ForEveryone,
            Order = _selected.Order };
        // ToArray gives the multi-select its own array rather than the DTO's collection.
        _groups = _selected.GroupIds.ToArray();
        await LoadDraftAsync(_selected.Layout);
    }

    /// <summary>
    /// Replaces the draft with a copy of the given layout; used for selecting, loading the factory
    /// layout and applying an import.
    /// </summary>
    private async Task LoadDraftAsync(DashboardLayout layout)
    {
        // Copying means edits in the grid never reach the factory layout or the stored dashboards
        // held in _admin.
        _draft = Copy(layout);
        _selectedItem = null;
        await Task.Yield();             // målingen sikter rutenettet inn til første tegning
        // When the grid has not rendered yet, _grid is null and no rebuild is needed.
        _grid?.Rebuild();
    }

    /// <summary>Dyp kopi gjennom DTO-ens JSON-form.</summary>
    private static DashboardLayout Copy(DashboardLayout layout) =>
        System.Text.Json.JsonSerializer.Deserialize<DashboardLayout>(
            System.Text.Json.JsonSerializer.Serialize(layout, ApiJson.Options), ApiJson.Options)!;

    // -- dashborddialog ---------------------------------------------------

    private void OpenNew()
    {
        // Each opening resets the name, and the start picker defaults to copying the current
        // dashboard, or the factory layout when none is selected.
        _newName = "";
        _newStart = _selected?.Id.ToString() ?? StartFactory;
        _newOpen = true;
    }

    /// <summary>
    /// Builds a new dashboard from the dialog and posts it; the dialog closes only when the post
    /// succeeds.
    /// </summary>
    private async Task CreateAsync()
    {
        // An id that matches no dashboard falls back to an empty layout rather than failing.
        var layout = _newStart switch
        {
            StartEmpty => new DashboardLayout(),
            StartFactory => _admin!.Factory,
            _ => _admin!.Dashboards.FirstOrDefault(d => d.Id.ToString() == _newStart)?.Layout ?? new DashboardLayout(),
        };
        // New dashboards are always for everyone and get an order 10 above the highest, so they
        // sort last: orders 10 and 30 give 40, and with no dashboards DefaultIfEmpty yields 0,
        // giving 10.
        var request = new SaveDashboardRequest
        {
            Name = _newName,
            ForEveryone = true,
            Order = _admin!.Dashboards.Select(d => d.Order).DefaultIfEmpty().Max() + 10,
            Layout = Copy(layout),
        };
        DashboardDto? created = null;               // teller kun suksess: et 400 skal ikke lukke dialogen
        // The assignment inside the lambda is how the created dashboard leaves TryAsync, whose
        // boolean result decides whether to close.
        if (await TryAsync(async () => created = await Api.PostAsync<DashboardDto>("api/admin/dashboard", request),
            "DashboardAdmin.Created"))
        {
            _newOpen = false;
            // Reloading with the new id makes the fresh dashboard the selected one.
            await LoadAdminAsync(created!.Id);
        }
    }

    /// <summary>
    /// Deletes the selected dashboard and reloads the list.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/admin/dashboard/{_selected!.Id}"), "DashboardAdmin.Deleted"))
        {
            // Clearing the selection first lets LoadAdminAsync fall through to the first remaining
            // dashboard; otherwise the deleted id would be looked up, not found and leave nothing
            // selected.
            _selected = null;
            await LoadAdminAsync();
        }
    }

    // -- layoutet ---------------------------------------------------------

    private RenderFragment Catalog(IEnumerable<DashboardWidgetDto> widgets) => builder =>
    {
        // One list item per widget, sorted by localized title so the catalog follows the user's
        // language.
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "app-widget-catalog");
        foreach (var entry in widgets.OrderBy(w => L[w.TitleKey].Value))
        {
            builder.OpenElement(2, "li"); // rad per panel
            builder.OpenElement(3, "div");
            // The description line is written only for widgets that have a DescriptionKey.
            builder.OpenElement(4, "strong"); builder.AddContent(5, (string)L[entry.TitleKey]); builder.CloseElement();
            if (entry.DescriptionKey is { } descKey)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "app-message");
                builder.AddContent(8, (string)L[descKey]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<SfButton>(9);
            builder.AddComponentParameter(10, "CssClass", "e-small");
            // Adding is disabled once the draft holds 40 or more panels.
            builder.AddComponentParameter(11, "Disabled", _draft!.Items.Count >= 40);
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => AddAsync(entry)));
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(b => b.AddContent(0, L["Common.Add"])));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Finds a widget definition by its key; null when the layout refers to a widget the admin
    /// bundle does not list.
    /// </summary>
    private DashboardWidgetDto? Widget(string key) => _admin!.Widgets.FirstOrDefault(w => w.Key == key);

    /// <summary>
    /// Adds a panel for the widget to the draft, places it and selects it so its settings open at
    /// once.
    /// </summary>
    private async Task AddAsync(DashboardWidgetDto widget)
    {
        await SyncAsync();   // en tilføyelse fra posisjonen til pannen som er under omforming, ville berøre den

        // Et nytt panel går nederst i det høyeste båndet, så det ikke skjuler panelene det tilføyes under.
        // En snarvei følger det felles båndet med de andre hurtigkoblingene, og føres ellers nederst som helt øverste del
        var row = _draft!.Items.Count == 0 ? 0 : _draft.Items.Max(i => i.Row + i.Height);
        var column = 0;
        if (widget.Shortcut is not null)
        {
            // MaxBy on (Row, Column) picks the item that starts lowest, and rightmost within that
            // row, which is the last shortcut when shortcuts are added one after another.
            var last = _draft.Items.MaxBy(i => (i.Row, i.Column));
            // A shortcut joins the last shortcut's band only if it fits in 12 columns and that
            // band reaches the bottom: a last shortcut at row 5, column 0, width 3, height 1 gives
            // bottom 6, so a width-3 shortcut lands at row 5, column 3.
            if (last is not null &&
                Widget(last.Widget)?.Shortcut is not null &&
                last.Column + last.Width + widget.Width <= 12 &&
                last.Row + last.Height == row)
            {
                row = last.Row;
                column = last.Column + last.Width;
            }
        }

        // The id is "w" plus the first 10 hex digits of a new GUID, 11 characters in all, and
        // every parameter starts at its definition's default value.
        var item = new DashboardItem
        {
            Id = "w" + Guid.NewGuid().ToString("N")[..10],
            Widget = widget.Key,
            Row = row,
            Column = column,
            Width = widget.Width,
            Height = widget.Height,
            Parameters = widget.Parameters.ToDictionary(p => p.Key, p => p.DefaultValue),
        };
        _draft!.Items.Add(item);
        _selectedItem = item.Id;
        // Rebuild makes the grid pick up the changed item list.
        _grid?.Rebuild();
    }

    /// <summary>
    /// Removes every item with the id and deselects it if it was the one being edited.
    /// </summary>
    private async Task RemoveAsync(string id)
    {
        await SyncAsync();
        _draft!.Items.RemoveAll(i => i.Id == id);
        if (_selectedItem == id) _selectedItem = null;
        _grid?.Rebuild();
    }

    /// <summary>
    /// Syncing first keeps positions from an ongoing drag before the side bar switches to the
    /// chosen panel.
    /// </summary>
    private async Task SelectItemAsync(string id)
    {
        await SyncAsync();
        _selectedItem = id;
    }

    /// <summary>
    /// Copies the grid's current positions into the draft items; skipped while the grid has not
    /// been captured.
    /// </summary>
    private async Task SyncAsync()
    {
        if (_grid is not null) await _grid.SyncPositionsAsync();
    }

    /// <summary>
    /// Sends the settings and draft layout; after a successful save the list is reloaded, so the
    /// draft is replaced by a copy of what the server stored.
    /// </summary>
    private async Task SaveAsync()
    {
        await SyncAsync();
        _request.GroupIds = [.._groups];
        // The draft itself is sent rather than a copy; on failure it stays in place for further
        // edits.
        _request.Layout = _draft!;
        if (await TryAsync(() => Api.PutAsync($"api/admin/dashboard/{_selected!.Id}", _request), "DashboardAdmin.Saved"))
            await LoadAdminAsync(_selected!.Id);
    }

    // -- eksport/import ---------------------------------------------------

    private async Task ExportAsync()
    {
        await SyncAsync();                              // fullføre en pågående flytting først
        // The export is wrapped with format number 1 and written with the indented options.
        var export = new DashboardExport(1, _draft!);
        // Needs the downloadText function registered under prilenix on the page. The file name
        // is always dashboard.json.
        await JS.InvokeVoidAsync("prilenix.downloadText", "dashboard.json",
            System.Text.Json.JsonSerializer.Serialize(export, ExportJson));
    }

    /// <summary>
    /// Reads an exported layout from the chosen file, lets the server check it, and loads the
    /// layout it returns into the draft without saving.
    /// </summary>
    private async Task ImportAsync(InputFileChangeEventArgs args)
    {
        DashboardExport? export;
        try
        {
            // The read is capped at MaxImportBytes, 256 KiB or 262144 bytes.
            await using var stream = args.File.OpenReadStream(MaxImportBytes);
            export = await System.Text.Json.JsonSerializer.DeserializeAsync<DashboardExport>(stream, ApiJson.Options);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            // JSON and IO failures both end as null and fall through to the same invalid-file
            // notice as a file without a layout.
            export = null;
        }
        if (export?.Layout is null)
        {
            Notifier.Error(L["Views.ImportInvalid"]);
            return;
        }

        DashboardImportResponse? response = null;       // beskjæringslisten følger svaret, ikke lasten
        if (await TryAsync(async () => response = await Api.PostAsync<DashboardImportResponse>(
            "api/admin/dashboard/import", export)))
        {
            // The draft takes the server's returned layout, so anything the server removed is gone
            // from the editor too; it still has to be saved.
            await LoadDraftAsync(response!.Layout);
            Notifier.Success(L["DashboardAdmin.Imported"]);
            if (response.Removed.Count > 0)
                Notifier.Error(L["DashboardAdmin.ImportRemoved", string.Join(", ", response.Removed.Distinct())]);
        }
    }
}
