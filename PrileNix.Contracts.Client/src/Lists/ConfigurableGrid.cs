/*
 * Renders a configurable list: a loading message until the schema and both layout objects are
 * present, then a ribbon around an optional filter panel and a Syncfusion grid, then a modal
 * chooser dialog, an optional export dialog and an optional tool component. The grid's rows come
 * from ReadAsync through ListDataAdaptor. Its page size and sort order come from _layout, and its
 * starting page and filters come from _restore. The chooser edits separate draft fields (_draft,
 * _actionDraft, _rulesDraft, _panelDraft, _positionDraft, _styleDraft, _rowColumnDraft), and its
 * footer buttons pass those drafts to the apply, save, delete, export and import handlers. The
 * grid is keyed by _version, so changing that value replaces the grid instance instead of updating
 * it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Microsoft.AspNetCore.Components.Web;

namespace PrileNix.Contracts.Client.Lists;
public partial class ConfigurableGrid : PluginComponentBase 
{
	#pragma warning disable 1998
	/// <summary>
	/// The tree is built in a fixed order: ribbon with grid, chooser dialog, export dialog, then
	/// tool. Each builder call takes a sequence number tied to its position in this method. Blazor
	/// matches frames across renders by these numbers, so a number must stay with its position and
	/// must not be reused for a different element.
	/// </summary>
	protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// If any of the three is null, only the loading message is rendered and the method
		// returns. Everything below reads _schema, _layout and _layouts without null checks (for
		// example _layout.PageSize, _schema.TitleKey and _layouts.ExportFormats), so this guard
		// must stay first.
		if (_schema == null || _layout == null || _layouts == null)
{
__builder.OpenElement(0, "p");
__builder.AddAttribute(1, "class", "app-message");
__builder.AddContent(2, 
L["Common.Loading"]
);
__builder.CloseElement();
return;
}
// The ribbon receives the action items, the toolbar, an info fragment and, as ChildContent, the
// panel host that contains the grid.
__builder.OpenComponent<PrileNix.Contracts.Client.Lists.ListRibbon>(3);
__builder.AddComponentParameter(4, "Actions", 
RibbonItems()
);
__builder.AddComponentParameter(5, "Tools", 
Toolbar
);
// The info badge shows the localized source label, a colon and SourceText. The sort hint is its
// tooltip.
__builder.AddAttribute(6, "Info", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenElement(7, "span");
__builder2.AddAttribute(8, "class", "app-badge");
__builder2.AddAttribute(9, "title", 
L["Lists.SortHint"]
);
__builder2.AddContent(10, 
L["Lists.Source"]
);
__builder2.AddContent(11, ": ");
__builder2.AddContent(12, 
SourceText
);
__builder2.CloseElement();
}
));
__builder.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenElement(14, "div");
// The side-layout class is added only when there is at least one panel field and Appearance puts
// the panel at the side. With no panel fields the host keeps only its base class, whatever the
// position setting is.
__builder2.AddAttribute(15, "class", "app-list-panel-host" + (
PanelFields.Count > 0 && Appearance.PanelPosition == PrileNix.Contracts.Lists.ListPanelPosition.Side ? " app-list-panel-side" : ""
));
// The filter panel needs both panel fields and a non-null _panelState. If _panelState is null, no
// panel is drawn even though the side class above may still be applied.
if (
PanelFields.Count > 0 && _panelState != null
)
{
__builder2.OpenComponent<PrileNix.Contracts.Client.Lists.ListFilterPanel>(16);
__builder2.AddComponentParameter(17, "ListKey", 
ListKey
);
__builder2.AddComponentParameter(18, "Schema", 
_schema
);
__builder2.AddComponentParameter(19, "Fields", 
PanelFields
);
__builder2.AddComponentParameter(20, "State", 
_panelState
);
// Each change in the panel passes the full list of ListPanelValue entries to OnPanelChangedAsync.
__builder2.AddComponentParameter(21, "OnChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.IReadOnlyList<PrileNix.Contracts.Lists.ListPanelValue>>(this, 
OnPanelChangedAsync
)
);
__builder2.CloseComponent();
}
__builder2.OpenElement(22, "div");
__builder2.AddAttribute(23, "class", "app-list-panel-body");
// Rows are ExpandoObject instances. Columns, sort and group settings all refer to them by alias
// keys, not by schema paths, so every Field value below must be an alias.
__builder2.OpenComponent<Syncfusion.Blazor.Grids.SfGrid<System.Dynamic.ExpandoObject>>(24);
__builder2.AddComponentParameter(25, "AllowPaging", 
true
);
__builder2.AddComponentParameter(26, "AllowSorting", 
true
);
__builder2.AddComponentParameter(27, "AllowMultiSorting", 
true
);
__builder2.AddComponentParameter(28, "AllowFiltering", 
true
);
__builder2.AddComponentParameter(29, "AllowResizing", 
true
);
__builder2.AddComponentParameter(30, "AllowReordering", 
true
);
__builder2.AddComponentParameter(31, "AllowGrouping", 
true
);
__builder2.AddAttribute(32, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridGroupSettings>(33);
// _groupAliases sets the initial grouping and must not be null, because its Length is read next.
// The drop area and toggle button appear when _groupArea is set or at least one alias is grouped.
// Example: _groupArea false with two aliases shows them; _groupArea false with no aliases hides
// them.
__builder3.AddComponentParameter(34, "Columns", 
_groupAliases
);
__builder3.AddComponentParameter(35, "ShowDropArea", 
_groupArea || _groupAliases.Length != 0
);
__builder3.AddComponentParameter(36, "ShowToggleButton", 
_groupArea || _groupAliases.Length != 0
);
__builder3.AddComponentParameter(37, "ShowGroupedColumn", 
true
);
// The caption context arrives as object. It is cast to CaptionTemplateContext and GroupCaption
// produces the caption text.
__builder3.AddAttribute(38, "CaptionTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
__builder4.AddContent(39, 
GroupCaption((Syncfusion.Blazor.Grids.CaptionTemplateContext)context)
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(40, "\r\n        ");
// Selection is single and by row, so RowSelected and RowDeselected each report one row.
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridSelectionSettings>(41);
__builder3.AddComponentParameter(42, "Type", 
Syncfusion.Blazor.Grids.SelectionType.Single
);
__builder3.AddComponentParameter(43, "Mode", 
Syncfusion.Blazor.Grids.SelectionMode.Row
);
__builder3.CloseComponent();
__builder3.AddMarkupContent(44, "\r\n        ");
// The selection events, cell styling and row binding are all forwarded to handlers on this
// component.
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridEvents<System.Dynamic.ExpandoObject>>(45);
__builder3.AddComponentParameter(46, "RowSelected", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Grids.RowSelectEventArgs<System.Dynamic.ExpandoObject>>(this, 
OnRowSelected
)
);
__builder3.AddComponentParameter(47, "RowDeselected", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Grids.RowDeselectEventArgs<System.Dynamic.ExpandoObject>>(this, 
OnRowDeselected
)
);
__builder3.AddComponentParameter(48, "QueryCellInfo", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Grids.QueryCellInfoEventArgs<System.Dynamic.ExpandoObject>>(this, 
OnQueryCellInfo
)
);
__builder3.AddComponentParameter(49, "RowDataBound", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Grids.RowDataBoundEventArgs<System.Dynamic.ExpandoObject>>(this, 
OnRowDataBound
)
);
__builder3.CloseComponent();
__builder3.AddMarkupContent(50, "\r\n        ");
// CustomAdaptor makes the data manager ask ListDataAdaptor for rows. ReadAsync is passed to it as
// the Reader that answers each DataManagerRequest.
__builder3.OpenComponent<Syncfusion.Blazor.Data.SfDataManager>(51);
__builder3.AddComponentParameter(52, "Adaptor", 
Syncfusion.Blazor.Adaptors.CustomAdaptor
);
__builder3.AddAttribute(53, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.OpenComponent<PrileNix.Contracts.Client.Lists.ListDataAdaptor>(54);
__builder4.AddComponentParameter(55, "Reader", 
new Func<Syncfusion.Blazor.DataManagerRequest, System.Threading.Tasks.Task<object>>(ReadAsync)
);
__builder4.CloseComponent();
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(56, "\r\n        ");
// The page size comes from the layout and the choices from PageSizes. The current page is the
// restored page, or 1 when there is nothing to restore.
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridPageSettings>(57);
__builder3.AddComponentParameter(58, "PageSize", 
_layout.PageSize
);
__builder3.AddComponentParameter(59, "PageSizes", 
PageSizes
);
__builder3.AddComponentParameter(60, "CurrentPage", 
_restore?.Page ?? 1
);
__builder3.CloseComponent();
// Initial filters are rendered only when _restore exists and holds at least one filter. The
// pattern also binds restore for the loop. Each filter becomes one GridFilterColumn joined with
// "and", case-insensitive, and its value is converted by FilterValue.
if (_restore is { Filters.Count: > 0 } restore)
{
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridFilterSettings>(61);
__builder3.AddAttribute(62, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridFilterColumns>(63);
__builder4.AddAttribute(64, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
foreach (var filter in restore.Filters)
{
__builder5.OpenComponent<Syncfusion.Blazor.Grids.GridFilterColumn>(65);
__builder5.AddComponentParameter(66, "Field", 
filter.Field
);
__builder5.AddComponentParameter(67, "Operator", 
filter.Operator
);
__builder5.AddComponentParameter(68, "Value", 
FilterValue(filter)
);
__builder5.AddComponentParameter(69, "Predicate", 
"and"
);
__builder5.AddComponentParameter(70, "MatchCase", 
false
);
__builder5.CloseComponent();
}
}
));
__builder4.CloseComponent();
}
));
__builder3.CloseComponent();
}
// The sort settings are always rendered from _layout.Sort, and an empty list gives an unsorted
// grid. Each sort path goes through ListRow.Alias so that the sort field matches the alias used as
// the column Field.
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridSortSettings>(71);
__builder3.AddAttribute(72, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridSortColumns>(73);
__builder4.AddAttribute(74, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
foreach (var sort in _layout.Sort)
{
__builder5.OpenComponent<Syncfusion.Blazor.Grids.GridSortColumn>(75);
__builder5.AddComponentParameter(76, "Field", 
PrileNix.Contracts.Client.Lists.ListRow.Alias(sort.Path)
);
__builder5.AddComponentParameter(77, "Direction", 
sort.Descending ? Syncfusion.Blazor.Grids.SortDirection.Descending : Syncfusion.Blazor.Grids.SortDirection.Ascending
);
__builder5.CloseComponent();
}
}
));
__builder4.CloseComponent();
}
));
__builder3.CloseComponent();
// The detail template is added only when DetailTemplate is set. The row object is cast to
// ExpandoObject and wrapped in ListRow before it is handed to the template.
if (DetailTemplate != null)
{
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridTemplates>(78);
__builder3.AddAttribute(79, "DetailTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
__builder4.AddContent(80, 
DetailTemplate(new ListRow((ExpandoObject)context))
);
}
));
__builder3.CloseComponent();
}
__builder3.OpenComponent<Syncfusion.Blazor.Grids.GridColumns>(81);
__builder3.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
// When Selection is set, a fixed 46-pixel checkbox column comes first, with filtering, sorting,
// reordering, resizing and grouping turned off. The header cell and every row cell share the same
// selection object, and each row cell also receives its row.
if (Selection is { } selection)
{
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(83);
__builder4.AddComponentParameter(84, "Width", 
"46"
);
__builder4.AddComponentParameter(85, "AllowFiltering", 
false
);
__builder4.AddComponentParameter(86, "AllowSorting", 
false
);
__builder4.AddComponentParameter(87, "AllowReordering", 
false
);
__builder4.AddComponentParameter(88, "AllowResizing", 
false
);
__builder4.AddComponentParameter(89, "AllowGrouping", 
false
);
__builder4.AddComponentParameter(90, "TextAlign", 
Syncfusion.Blazor.Grids.TextAlign.Justify
);
__builder4.AddAttribute(91, "HeaderTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.OpenComponent<PrileNix.Contracts.Client.Lists.SelectionCell>(92);
__builder5.AddComponentParameter(93, "Selection", 
selection
);
__builder5.CloseComponent();
}
));
__builder4.AddAttribute(94, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.OpenComponent<PrileNix.Contracts.Client.Lists.SelectionCell>(95);
__builder5.AddComponentParameter(96, "Selection", 
selection
);
__builder5.AddComponentParameter(97, "Row", 
new ListRow((ExpandoObject)context)
);
__builder5.CloseComponent();
}
));
__builder4.CloseComponent();
}
// Each column gets exactly one rendering, tested in this order: link, rule template, value prefix,
// boolean, plain. Order decides the result: a link column that also has rules is rendered as a
// link, and a boolean column with a value prefix is rendered as prefixed text.
foreach (var column in _columns)
{
// Link rendering needs the field to be a link and either no selection column or
// LinksWithSelection. Example: IsLink true, Selection set, LinksWithSelection false. That column
// falls through to the later branches and may end up as a plain column.
if (column.Field.IsLink && (Selection == null || LinksWithSelection))
{
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(98);
__builder4.AddComponentParameter(99, "Field", 
column.Alias
);
__builder4.AddComponentParameter(100, "HeaderText", 
column.Header
);
__builder4.AddComponentParameter(101, "Width", 
column.Width
);
__builder4.AddComponentParameter(102, "Type", 
column.ColumnType
);
__builder4.AddComponentParameter(103, "TextAlign", 
column.Align
);
// TextFilter returns extra attributes that are spread onto the column. The same call is used in
// the rule and plain branches.
__builder4.AddMultipleAttributes(104, 
TextFilter(column)
);
// ExpandoObject implements IDictionary<string, object?>, so the row is passed to LinkCell as a
// dictionary keyed by alias.
__builder4.AddAttribute(105, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.AddContent(106, 
LinkCell(column, (IDictionary<string, object?>)context)
);
}
));
__builder4.CloseComponent();
}
else if (HasRuleTemplate(column.Path))
{
// Unlike the link branch, the rule branch keeps the column Format. RuleCell renders the cell from
// the column and the row dictionary.
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(107);
__builder4.AddComponentParameter(108, "Field", 
column.Alias
);
__builder4.AddComponentParameter(109, "HeaderText", 
column.Header
);
__builder4.AddComponentParameter(110, "Width", 
column.Width
);
__builder4.AddComponentParameter(111, "Type", 
column.ColumnType
);
__builder4.AddComponentParameter(112, "TextAlign", 
column.Align
);
__builder4.AddComponentParameter(113, "Format", 
column.Format
);
__builder4.AddMultipleAttributes(114, 
TextFilter(column)
);
__builder4.AddAttribute(115, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.AddContent(116, 
RuleCell(column, (IDictionary<string, object?>)context)
);
}
));
__builder4.CloseComponent();
}
else if (column.Field.ValuePrefix is { } prefix)
{
// Prefixed columns are forced to string type and get no Format, alignment or TextFilter
// attributes. A cell shows the localized text for the prefix joined with the raw value, and an
// empty cell when the value is missing, null or empty. Example: prefix "P." and raw value 3 look
// up key "P.3".
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(117);
__builder4.AddComponentParameter(118, "Field", 
column.Alias
);
__builder4.AddComponentParameter(119, "HeaderText", 
column.Header
);
__builder4.AddComponentParameter(120, "Width", 
column.Width
);
__builder4.AddComponentParameter(121, "Type", 
Syncfusion.Blazor.Grids.ColumnType.String
);
__builder4.AddAttribute(122, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.AddContent(123, 
((IDictionary<string, object?>)context).TryGetValue(column.Alias, out var raw) && raw is not (null or "") ? L[prefix + raw].Value : ""
);
}
));
__builder4.CloseComponent();
}
else if (column.Field.Type == PrileNix.Contracts.Lists.ListFieldType.Boolean)
{
// Boolean columns show a YesNoBadge in place of the raw value, and they get no Format or
// TextFilter attributes.
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(124);
__builder4.AddComponentParameter(125, "Field", 
column.Alias
);
__builder4.AddComponentParameter(126, "HeaderText", 
column.Header
);
__builder4.AddComponentParameter(127, "Width", 
column.Width
);
__builder4.AddComponentParameter(128, "Type", 
column.ColumnType
);
__builder4.AddComponentParameter(129, "TextAlign", 
column.Align
);
__builder4.AddAttribute(130, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.OpenComponent<PrileNix.Contracts.Client.Lists.YesNoBadge>(131);
// Only a boxed true gives true. A missing alias, null or any non-bool value shows as false.
__builder5.AddComponentParameter(132, "Value", 
((IDictionary<string, object?>)context).TryGetValue(column.Alias, out var raw) && raw is true
);
__builder5.CloseComponent();
}
));
__builder4.CloseComponent();
}
else
{
// Plain columns pass Format through. Group-by formatting is on only for Date and DateTime fields,
// so those columns group by their formatted text.
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(133);
__builder4.AddComponentParameter(134, "Field", 
column.Alias
);
__builder4.AddComponentParameter(135, "HeaderText", 
column.Header
);
__builder4.AddComponentParameter(136, "Width", 
column.Width
);
__builder4.AddComponentParameter(137, "Type", 
column.ColumnType
);
__builder4.AddComponentParameter(138, "Format", 
column.Format
);
__builder4.AddComponentParameter(139, "TextAlign", 
column.Align
);
// Example: a DateTime field yields true here; a Number or Boolean field yields false.
__builder4.AddComponentParameter(140, "EnableGroupByFormat", 
column.Field.Type is PrileNix.Contracts.Lists.ListFieldType.Date or PrileNix.Contracts.Lists.ListFieldType.DateTime
);
__builder4.AddMultipleAttributes(141, 
TextFilter(column)
);
__builder4.CloseComponent();
}
}
// The arranged actions column needs at least one action, a non-null _arrangement with at least one
// button or menu entry, and RowColumn true or unset. A null Actions or null RowColumn counts as
// true. The return below leaves only this columns fragment, so the RowActions column after it is
// skipped, while the rest of the page still renders.
if (_actions.Count > 0)
{
if (_arrangement is { } arrangement)
{
if (arrangement.Buttons.Count > 0 || arrangement.Menu.Count > 0)
{
if (_layout.Actions?.RowColumn ?? true)
{
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(142);
__builder4.AddComponentParameter(143, "HeaderText", 
(string)L["Common.Actions"]
);
// ColumnWidth sizes the column from the arrangement, the actions and their localized labels, which
// are looked up through L.
__builder4.AddComponentParameter(144, "Width", 
PrileNix.Contracts.Client.Lists.ListActionsExtensions.ColumnWidth(arrangement, _actions, k => L[k])
);
__builder4.AddComponentParameter(145, "AllowFiltering", 
false
);
__builder4.AddComponentParameter(146, "AllowSorting", 
false
);
__builder4.AddComponentParameter(147, "AllowReordering", 
false
);
__builder4.AddAttribute(148, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.OpenComponent<PrileNix.Contracts.Client.Lists.RowActionsCell<PrileNix.Contracts.Client.Lists.ListRow>>(149);
__builder5.AddComponentParameter(150, "Row", 
new ListRow((ExpandoObject)context)
);
__builder5.AddComponentParameter(151, "Actions", 
_actions
);
__builder5.AddComponentParameter(152, "Arrangement", 
arrangement
);
__builder5.CloseComponent();
}
));
__builder4.CloseComponent();
return;
}
}
}
}
// RowActions is reached only when the arranged actions column was not rendered. For example, with
// no actions, or with RowColumn set to false, a set RowActions still adds its own column using
// ActionsWidth.
if (RowActions != null)
{
__builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(153);
__builder4.AddComponentParameter(154, "HeaderText", 
(string)L["Common.Actions"]
);
__builder4.AddComponentParameter(155, "Width", 
ActionsWidth
);
__builder4.AddComponentParameter(156, "AllowFiltering", 
false
);
__builder4.AddComponentParameter(157, "AllowSorting", 
false
);
__builder4.AddComponentParameter(158, "AllowReordering", 
false
);
__builder4.AddAttribute(159, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder5) => {
__builder5.AddContent(160, 
RowActions(new ListRow((ExpandoObject)context))
);
}
));
__builder4.CloseComponent();
}
}
));
__builder3.CloseComponent();
}
));
// When _version changes, Blazor discards this grid instance and builds a new one instead of
// diffing it. The new grid starts again from the page, filter, sort and group settings rendered
// above.
__builder2.SetKey(
_version
);
// _grid is assigned only after the grid has rendered, so it is null before the first render and
// points to a new instance after each rebuild caused by _version.
__builder2.AddComponentReferenceCapture(161, (__value) => {
_grid = (Syncfusion.Blazor.Grids.SfGrid<System.Dynamic.ExpandoObject>)__value;
}
);
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.CloseElement();
}
));
__builder.CloseComponent();
// The modal's visibility is bound two-way to _chooserOpen, so closing it with the close icon sets
// the field back to false.
__builder.OpenComponent<Syncfusion.Blazor.Popups.SfDialog>(162);
__builder.AddComponentParameter(163, "IsModal", 
true
);
__builder.AddComponentParameter(164, "Width", 
"860px"
);
__builder.AddComponentParameter(165, "ShowCloseIcon", 
true
);
__builder.AddComponentParameter(166, "Visible", 
_chooserOpen
);
__builder.AddComponentParameter(167, "VisibleChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _chooserOpen = __value, _chooserOpen))
);
__builder.AddAttribute(168, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenComponent<Syncfusion.Blazor.Popups.DialogTemplates>(169);
__builder2.AddAttribute(170, "Header", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(171, 
L["Lists.ChooseColumns"]
);
__builder3.AddMarkupContent(172, " – ");
// The header adds the schema's localized title after the chooser caption.
__builder3.AddContent(173, 
L[_schema.TitleKey]
);
}
));
__builder2.AddAttribute(174, "Content", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.OpenElement(175, "div");
__builder3.AddAttribute(176, "class", "app-chooser");
__builder3.OpenElement(177, "section");
__builder3.OpenElement(178, "h2");
__builder3.AddContent(179, 
L["Lists.Available"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(180, "\r\n                        ");
// The field tree starts at the schema's root entity. IsInDraft decides which fields appear
// checked, and each click passes the field path to ToggleDraft.
__builder3.OpenComponent<PrileNix.Contracts.Client.Lists.FieldTree>(181);
__builder3.AddComponentParameter(182, "Schema", 
_schema
);
__builder3.AddComponentParameter(183, "Entity", 
_schema.RootEntity
);
__builder3.AddComponentParameter(184, "IsSelected", 
(Func<string,bool>)(IsInDraft)
);
__builder3.AddComponentParameter(185, "OnToggle", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, ToggleDraft)
);
__builder3.AddComponentParameter(186, "L", 
L
);
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.AddMarkupContent(187, "\r\n                    ");
__builder3.OpenElement(188, "section");
__builder3.OpenElement(189, "h2");
__builder3.AddContent(190, 
L["Lists.Selected"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(191, "\r\n                        ");
__builder3.OpenElement(192, "ol");
__builder3.AddAttribute(193, "class", "app-chooser-selected");
// index copies i because every lambda below captures it. If i were captured instead, all handlers
// would see its final value, _draft.Count, after the loop ends.
for (var i = 0; i < _draft.Count; i++)
{
var index = i;
__builder3.OpenElement(194, "li");
__builder3.AddAttribute(195, "class", "app-chooser-column " + 
DragClass(index)
);
__builder3.AddAttribute(196, "draggable", "true");
__builder3.AddAttribute(197, "data-drag");
// Drag start records the dragged row in both _dragged and _dragOver. Drag enter moves _dragOver,
// DragClass styles rows from these values, drop calls DropOn with the target index, and drag end
// calls EndDrag.
__builder3.AddAttribute(198, "ondragstart", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => _dragOver = _dragged = index)
);
__builder3.AddAttribute(199, "ondragend", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, EndDrag)
);
__builder3.AddAttribute(200, "ondragenter", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => _dragOver = index)
);
// Preventing the default dragover action lets the browser accept a drop on this item. Without it
// the drop event does not fire.
__builder3.AddEventPreventDefaultAttribute(201, "ondragover", true);
__builder3.AddAttribute(202, "ondrop", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => DropOn(index))
);
// Rows are keyed by path so that Blazor moves the existing list items when the order changes.
// Paths in _draft must therefore be unique, because Blazor rejects duplicate sibling keys.
__builder3.SetKey(
_draft[index].Path
);
__builder3.OpenElement(203, "span");
__builder3.OpenElement(204, "span");
__builder3.AddAttribute(205, "class", "app-drag-handle");
__builder3.AddAttribute(206, "title", 
L["Views.Drag"]
);
__builder3.AddAttribute(207, "aria-hidden", "true");
__builder3.AddMarkupContent(208, "⠿");
__builder3.CloseElement();
__builder3.AddContent(209, " ");
__builder3.AddContent(210, 
Header(_draft[index].Path)
);
__builder3.CloseElement();
__builder3.AddMarkupContent(211, "\r\n                                    ");
__builder3.OpenElement(212, "span");
__builder3.AddAttribute(213, "class", "app-actions");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(214);
__builder3.AddComponentParameter(215, "CssClass", 
"e-small e-flat"
);
// Up is disabled on the first row and Down on the last, so Move is only ever called with a
// neighbour that exists.
__builder3.AddComponentParameter(216, "Disabled", 
index == 0
);
__builder3.AddComponentParameter(217, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, -1))
);
__builder3.AddAttribute(218, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(219, 
L["Lists.MoveUp"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(220, "\r\n                                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(221);
__builder3.AddComponentParameter(222, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(223, "Disabled", 
index == _draft.Count - 1
);
__builder3.AddComponentParameter(224, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, 1))
);
__builder3.AddAttribute(225, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(226, 
L["Lists.MoveDown"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(227, "\r\n                                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(228);
__builder3.AddComponentParameter(229, "CssClass", 
"e-small e-flat"
);
// Remove deletes the entry from _draft directly. When the list becomes empty, the Apply, save and
// export buttons in the footer become disabled.
__builder3.AddComponentParameter(230, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _draft.RemoveAt(index))
);
__builder3.AddAttribute(231, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(232, 
L["Lists.Remove"]
);
}
));
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.CloseElement();
}
__builder3.CloseElement();
__builder3.AddMarkupContent(233, "\r\n                        ");
__builder3.OpenElement(234, "p");
__builder3.AddAttribute(235, "class", "app-message");
__builder3.AddContent(236, 
L["Lists.SortHint"]
);
__builder3.CloseElement();
__builder3.CloseElement();
__builder3.CloseElement();
// The actions section appears only when there are actions. It edits _styleDraft, _rowColumnDraft
// and the ordered _actionDraft entries, each of which carries an ActionChoice.
if (_actions.Count > 0)
{
__builder3.OpenElement(237, "section");
__builder3.AddAttribute(238, "class", "app-chooser-actions");
__builder3.OpenElement(239, "h2");
__builder3.AddContent(240, 
L["Lists.Actions"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(241, "\r\n                        ");
__builder3.OpenElement(242, "div");
__builder3.AddAttribute(243, "class", "app-field");
__builder3.OpenElement(244, "label");
__builder3.AddAttribute(245, "class", "app-label");
__builder3.AddContent(246, 
L["Lists.Actions.ButtonStyle"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(247, "\r\n                            ");
__builder3.OpenComponent<PrileNix.Contracts.Client.EnumDropDown<PrileNix.Contracts.Lists.ListButtonStyle>>(248);
__builder3.AddComponentParameter(249, "Width", 
"260px"
);
__builder3.AddComponentParameter(250, "Value", 
_styleDraft
);
__builder3.AddComponentParameter(251, "ValueChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PrileNix.Contracts.Lists.ListButtonStyle>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _styleDraft = __value, _styleDraft))
);
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.AddMarkupContent(252, "\r\n                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<System.Boolean>>(253);
__builder3.AddComponentParameter(254, "Label", 
(string)L["Lists.Actions.RowColumn"]
);
__builder3.AddComponentParameter(255, "Checked", 
_rowColumnDraft
);
__builder3.AddComponentParameter(256, "CheckedChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _rowColumnDraft = __value, _rowColumnDraft))
);
__builder3.AddComponentParameter(257, "CheckedExpression", 
(System.Linq.Expressions.Expression<Func<bool>>)(() => _rowColumnDraft)
);
__builder3.CloseComponent();
__builder3.AddMarkupContent(258, "\r\n                        ");
__builder3.OpenElement(259, "ol");
__builder3.AddAttribute(260, "class", "app-chooser-selected");
for (var i = 0; i < _actionDraft.Count; i++)
{
var index = i;
var item = _actionDraft[index];
__builder3.OpenElement(261, "li");
__builder3.OpenElement(262, "span");
// ActionOf may return null. In that case no icon is drawn and the label falls back to the item's
// key, which is used directly as the localization key.
var icon = ActionOf(item.Key)?.Icon;
if (icon != null)
{
__builder3.OpenElement(263, "span");
__builder3.AddAttribute(264, "class", icon);
__builder3.AddAttribute(265, "aria-hidden", "true");
__builder3.CloseElement();
}
__builder3.AddContent(266, 
L[ActionOf(item.Key)?.LabelKey ?? item.Key]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(267, "\r\n                                    ");
__builder3.OpenElement(268, "span");
__builder3.AddAttribute(269, "class", "app-actions");
__builder3.OpenComponent<PrileNix.Contracts.Client.EnumDropDown<PrileNix.Contracts.Client.Lists.ActionChoice>>(270);
__builder3.AddComponentParameter(271, "Value", 
item.Choice
);
// Choices are stored by replacing the entry at index with a copy of the item made at render time,
// changed only in Choice.
__builder3.AddComponentParameter(272, "ValueChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PrileNix.Contracts.Client.Lists.ActionChoice>(this, (PrileNix.Contracts.Client.Lists.ActionChoice c) => _actionDraft[index] = item with { Choice = c })
);
__builder3.AddComponentParameter(273, "Width", 
"190px"
);
__builder3.CloseComponent();
__builder3.AddMarkupContent(274, "\r\n                                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(275);
__builder3.AddComponentParameter(276, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(277, "Disabled", 
index == 0
);
__builder3.AddComponentParameter(278, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveAction(index, -1))
);
__builder3.AddAttribute(279, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(280, 
L["Lists.MoveUp"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(281, "\r\n                                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(282);
__builder3.AddComponentParameter(283, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(284, "Disabled", 
index == _actionDraft.Count - 1
);
__builder3.AddComponentParameter(285, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveAction(index, 1))
);
__builder3.AddAttribute(286, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(287, 
L["Lists.MoveDown"]
);
}
));
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.CloseElement();
}
__builder3.CloseElement();
__builder3.CloseElement();
}
// The rules editor appears when the user may format personal or company layouts. It works on
// _rulesDraft, and it receives the draft's column paths as a list rebuilt on every render,
// together with Header and FieldOf for labels and field data.
if (_layouts.CanFormat || _layouts.CanFormatCompany)
{
__builder3.OpenElement(288, "section");
__builder3.AddAttribute(289, "class", "app-chooser-actions");
__builder3.OpenElement(290, "h2");
__builder3.AddContent(291, 
L["Lists.Rules"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(292, "\r\n                        ");
__builder3.OpenComponent<PrileNix.Contracts.Client.Lists.ListRulesEditor>(293);
__builder3.AddComponentParameter(294, "Rules", 
_rulesDraft
);
__builder3.AddComponentParameter(295, "Columns", 
_draft.Select(c => c.Path).ToList()
);
__builder3.AddComponentParameter(296, "Header", 
(Func<string, string>)Header
);
__builder3.AddComponentParameter(297, "FieldOf", 
(Func<string, PrileNix.Contracts.Lists.ListFieldDto>)FieldOf
);
__builder3.CloseComponent();
__builder3.CloseElement();
}
__builder3.OpenElement(298, "section");
__builder3.AddAttribute(299, "class", "app-chooser-actions");
__builder3.OpenElement(300, "h2");
__builder3.AddContent(301, 
L["Lists.Panel.Fields"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(302, "\r\n                    ");
__builder3.OpenElement(303, "ol");
__builder3.AddAttribute(304, "class", "app-chooser-selected");
// Panel fields are listed in order. Each entry is its own key, so entries must be unique within
// _panelDraft.
for (var i = 0; i < _panelDraft.Count; i++)
{
var index = i;
__builder3.OpenElement(305, "li");
__builder3.SetKey(
_panelDraft[index]
);
__builder3.OpenElement(306, "span");
__builder3.AddContent(307, 
PanelLabel(_panelDraft[index])
);
__builder3.CloseElement();
__builder3.AddMarkupContent(308, "\r\n                                ");
__builder3.OpenElement(309, "span");
__builder3.AddAttribute(310, "class", "app-actions");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(311);
__builder3.AddComponentParameter(312, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(313, "Disabled", 
index == 0
);
__builder3.AddComponentParameter(314, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MovePanel(index, -1))
);
__builder3.AddAttribute(315, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(316, 
L["Lists.MoveUp"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(317, "\r\n                                    ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(318);
__builder3.AddComponentParameter(319, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(320, "Disabled", 
index == _panelDraft.Count - 1
);
__builder3.AddComponentParameter(321, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MovePanel(index, 1))
);
__builder3.AddAttribute(322, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(323, 
L["Lists.MoveDown"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(324, "\r\n                                    ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(325);
__builder3.AddComponentParameter(326, "CssClass", 
"e-small e-flat"
);
__builder3.AddComponentParameter(327, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _panelDraft.RemoveAt(index))
);
__builder3.AddAttribute(328, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(329, 
L["Lists.Remove"]
);
}
));
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.CloseElement();
}
__builder3.CloseElement();
// The add-field picker is hidden once the panel holds 20 fields. Its Value is always null, so
// after each pick it shows the placeholder again while AddPanelField receives the chosen value.
// PanelCandidates is rebuilt on each render.
if (_panelDraft.Count < 20)
{
__builder3.OpenElement(330, "div");
__builder3.AddAttribute(331, "class", "app-field");
__builder3.OpenElement(332, "label");
__builder3.AddAttribute(333, "class", "app-label");
__builder3.AddContent(334, 
L["Lists.Panel.AddField"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(335, "\r\n                            ");
__builder3.OpenComponent<Syncfusion.Blazor.DropDowns.SfDropDownList<System.String,PrileNix.Contracts.Client.Lists.ConfigurableGrid.PositionOption>>(336);
__builder3.AddComponentParameter(337, "DataSource", 
PanelCandidates()
);
__builder3.AddComponentParameter(338, "Value", 
(string?)null
);
__builder3.AddComponentParameter(339, "AllowFiltering", 
true
);
__builder3.AddComponentParameter(340, "ValueChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, (string v) => AddPanelField(v))
);
__builder3.AddComponentParameter(341, "Width", 
"320px"
);
__builder3.AddComponentParameter(342, "Placeholder", 
L["Lists.Panel.AddFieldHint"].Value
);
__builder3.AddAttribute(343, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.OpenComponent<Syncfusion.Blazor.DropDowns.DropDownListFieldSettings>(344);
__builder4.AddComponentParameter(345, "Value", 
"Value"
);
__builder4.AddComponentParameter(346, "Text", 
"Text"
);
__builder4.CloseComponent();
}
));
__builder3.CloseComponent();
__builder3.CloseElement();
}
__builder3.CloseElement();
__builder3.AddMarkupContent(347, "\r\n                ");
__builder3.OpenElement(348, "section");
__builder3.AddAttribute(349, "class", "app-chooser-actions");
__builder3.OpenElement(350, "h2");
__builder3.AddContent(351, 
L["Lists.Ribbon"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(352, "\r\n                    ");
__builder3.OpenElement(353, "div");
__builder3.AddAttribute(354, "class", "app-field");
__builder3.OpenElement(355, "label");
__builder3.AddAttribute(356, "class", "app-label");
__builder3.AddContent(357, 
L["Lists.Ribbon.Position"]
);
__builder3.CloseElement();
__builder3.AddMarkupContent(358, "\r\n                        ");
// The ribbon position dropdown lists _positionOptions and binds the chosen Value two-way to
// _positionDraft.
__builder3.OpenComponent<Syncfusion.Blazor.DropDowns.SfDropDownList<System.String,PrileNix.Contracts.Client.Lists.ConfigurableGrid.PositionOption>>(359);
__builder3.AddComponentParameter(360, "DataSource", 
_positionOptions
);
__builder3.AddComponentParameter(361, "Width", 
"260px"
);
__builder3.AddComponentParameter(362, "Value", 
_positionDraft
);
__builder3.AddComponentParameter(363, "ValueChanged", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _positionDraft = __value, _positionDraft))
);
__builder3.AddComponentParameter(364, "ValueExpression", 
(System.Linq.Expressions.Expression<Func<string>>)(() => _positionDraft)
);
__builder3.AddAttribute(365, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.OpenComponent<Syncfusion.Blazor.DropDowns.DropDownListFieldSettings>(366);
__builder4.AddComponentParameter(367, "Value", 
"Value"
);
__builder4.AddComponentParameter(368, "Text", 
"Text"
);
__builder4.CloseComponent();
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(369, "\r\n                        ");
__builder3.OpenElement(370, "span");
__builder3.AddAttribute(371, "class", "app-message");
__builder3.AddContent(372, 
L["Lists.Ribbon.PositionHint"]
);
__builder3.CloseElement();
__builder3.CloseElement();
__builder3.CloseElement();
}
));
// The footer has two groups. The first holds Apply and the save buttons; the second holds load,
// delete, export and import.
__builder2.AddAttribute(373, "FooterTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.OpenElement(374, "div");
__builder3.AddAttribute(375, "class", "app-chooser-footer");
__builder3.OpenElement(376, "div");
__builder3.AddAttribute(377, "class", "app-actions");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(378);
__builder3.AddComponentParameter(379, "CssClass", 
"e-primary"
);
// Apply and both save buttons are disabled while the column draft is empty.
__builder3.AddComponentParameter(380, "Disabled", 
_draft.Count == 0
);
__builder3.AddComponentParameter(381, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ApplyDraftAsync)
);
__builder3.AddAttribute(382, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(383, 
L["Lists.Apply"]
);
}
));
__builder3.CloseComponent();
// Saving a personal layout needs CanCustomize. Saving the company layout needs CanSetCompany.
if (_layouts.CanCustomize)
{
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(384);
__builder3.AddComponentParameter(385, "Disabled", 
_draft.Count == 0
);
__builder3.AddComponentParameter(386, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveAsync())
);
__builder3.AddAttribute(387, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(388, 
L["Lists.SaveMine"]
);
}
));
__builder3.CloseComponent();
}
if (_layouts.CanSetCompany)
{
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(389);
__builder3.AddComponentParameter(390, "Disabled", 
_draft.Count == 0
);
__builder3.AddComponentParameter(391, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveAsync(company: true))
);
__builder3.AddAttribute(392, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(393, 
L["Lists.SaveCompany"]
);
}
));
__builder3.CloseComponent();
}
__builder3.CloseElement();
__builder3.AddMarkupContent(394, "\r\n                    ");
__builder3.OpenElement(395, "div");
__builder3.AddAttribute(396, "class", "app-actions");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(397);
__builder3.AddComponentParameter(398, "CssClass", 
"e-flat"
);
__builder3.AddComponentParameter(399, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
LoadCompany
)
);
__builder3.AddAttribute(400, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(401, 
L["Lists.LoadCompany"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(402, "\r\n                        ");
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(403);
__builder3.AddComponentParameter(404, "CssClass", 
"e-flat"
);
// Loading the factory layout passes _layouts.Factory to LoadDraft. The company layout is loaded
// through LoadCompany.
__builder3.AddComponentParameter(405, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => LoadDraft(_layouts.Factory))
);
__builder3.AddAttribute(406, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(407, 
L["Lists.LoadFactory"]
);
}
));
__builder3.CloseComponent();
// A delete button appears only when the user holds the matching permission and a layout of that
// kind exists: User for the personal layout, Company for the company layout.
if (_layouts.CanCustomize && _layouts.User != null)
{
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(408);
__builder3.AddComponentParameter(409, "CssClass", 
"e-flat"
);
__builder3.AddComponentParameter(410, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteAsync())
);
__builder3.AddAttribute(411, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(412, 
L["Lists.DeleteMine"]
);
}
));
__builder3.CloseComponent();
}
if (_layouts.CanSetCompany && _layouts.Company != null)
{
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(413);
__builder3.AddComponentParameter(414, "CssClass", 
"e-flat"
);
__builder3.AddComponentParameter(415, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteAsync(company: true))
);
__builder3.AddAttribute(416, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(417, 
L["Lists.DeleteCompany"]
);
}
));
__builder3.CloseComponent();
}
__builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(418);
__builder3.AddComponentParameter(419, "CssClass", 
"e-flat"
);
__builder3.AddComponentParameter(420, "Disabled", 
_draft.Count == 0
);
// Export is disabled while the column draft is empty.
__builder3.AddComponentParameter(421, "OnClick", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportAsync)
);
__builder3.AddAttribute(422, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(423, 
L["Lists.Export"]
);
}
));
__builder3.CloseComponent();
__builder3.AddMarkupContent(424, "\r\n                        ");
__builder3.OpenElement(425, "label");
__builder3.AddAttribute(426, "class", "e-btn e-flat app-file-button");
__builder3.AddContent(427, 
L["Lists.Import"]
);
__builder3.AddMarkupContent(428, "\r\n                            ");
// The file input sits inside a label styled as a button, so clicking the label opens the file
// picker. Only JSON files are offered, and the chosen file goes to ImportAsync.
__builder3.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(429);
__builder3.AddComponentParameter(430, "accept", 
".json,application/json"
);
__builder3.AddComponentParameter(431, "OnChange", 
Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, ImportAsync)
);
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.CloseElement();
__builder3.CloseElement();
}
));
__builder2.CloseComponent();
}
));
__builder.CloseComponent();
// The export dialog is rendered only when at least one export format exists. Otherwise _export
// stays unassigned.
if (_layouts.ExportFormats.Count > 0)
{
__builder.OpenComponent<PrileNix.Contracts.Client.Lists.ListExportDialog>(432);
__builder.AddComponentReferenceCapture(433, (object __value) => { _export = (PrileNix.Contracts.Client.Lists.ListExportDialog)__value; });
__builder.CloseComponent();
}
// A tool is shown only when both _tool and _toolContext are set. DynamicComponent creates the
// tool's ComponentType and passes it the parameters built by ToolParameters.
if (_tool is { } tool && _toolContext != null)
{
__builder.OpenComponent<global::Microsoft.AspNetCore.Components.DynamicComponent>(434);
__builder.AddComponentParameter(435, "Type", 
tool.ComponentType
);
__builder.AddComponentParameter(436, "Parameters", 
ToolParameters()
);
__builder.CloseComponent();
}
}
	#pragma warning restore 1998
}
