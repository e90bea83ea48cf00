/*
 * Admin page for system logs, built by hand in BuildRenderTree, with three tabs: a filtered, paged
 * table of log entries, a list of log files with a tail view, and editable log settings.
 * OnInitializedAsync reads the manage permission, builds the drop-down options, posts to
 * "api/logs/opened", loads the sources and then the first page. Filter controls only write to
 * fields. Query turns those fields into the query string that LoadAsync and ExportAsync send.
 * Settings are fetched once into _settings, edited in place by the controls, and only reach the
 * server when SaveSettingsAsync sends them with a PUT.
 */
using System.Linq.Expressions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;

using PrileNix.Contracts.Client;
using PrileNix.Contracts.Logs;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// Systemloggar: tabell med filter, detaljrad, CSV-export, loggfiler och inställningar per källa. Visningstexter översätts i klienten.
///
/// System logs: table with filters, detail row, CSV export, log files and settings per source. Display texts are translated in the client.
/// </summary>
[Authorize(Policy = "Permission:core.logs.view")]
[Route("/admin/logs")]
public class Logs : PluginComponentBase
{
    /// <summary>
    /// Rows per request. It is sent as pageSize by Query and also drives the page count and the
    /// next-page button, so all three stay consistent only while they share this constant.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// Used only by SaveAsync, which hands downloaded bytes to two JavaScript functions to start a
    /// browser download.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Which tab BuildRenderTree renders. Settings can only be reached through a button that is
    /// rendered when _manager is true.
    /// </summary>
    private enum Tab
    {
        Entries,
        Files,
        Settings
    }

    /// <summary>
    /// Current tab. ShowAsync changes it; Entries is the default because OnInitializedAsync loads
    /// the first page.
    /// </summary>
    private Tab _tab = Tab.Entries;
    /// <summary>
    /// Result of the "core.logs.manage" permission check. It shows or hides the Settings tab
    /// button, the CSV export button and the per-file download buttons.
    /// </summary>
    private bool _manager;
    /// <summary>
    /// Error text shown under the header. It is cleared by ShowAsync and LoadAsync; elsewhere it is
    /// set only by the ApiException catch in LoadAsync.
    /// </summary>
    private string? _error;
    /// <summary>
    /// One-based page that _page holds. It is only updated after a successful load, so a failed
    /// request keeps the old number and table.
    /// </summary>
    private int _pageNumber = 1;
    /// <summary>
    /// Last loaded page of entries. While it is null, RenderEntries stops after the filter toolbar.
    /// </summary>
    private SystemLogPageDto? _page;
    /// <summary>
    /// Entry whose detail row is open, as fetched by SelectAsync. Rows match it by Id, and
    /// LoadAsync clears it because a new page may not contain it.
    /// </summary>
    private SystemLogEntryDto? _selected;

    // Filter / Filter
    private DateTime? _from, _to;
    /// <summary>
    /// Filter values are written only by the controls' ValueChanged callbacks; nothing reloads
    /// until Refresh calls LoadAsync(1). A null value means no filter, and Query then leaves the
    /// parameter out.
    /// </summary>
    private SystemLogLevel? _level;
    private SystemLogKind? _kind;
    private string? _source, _text, _user, _requestId;

    // Val / Options
    private List<SelectOption<SystemLogLevel?>> _levels = [];
    /// <summary>
    /// Non-nullable level options for the settings drop-downs, labelled with the plain level name.
    /// _levels is used by the table filter, where its labels come from "Logs.FromLevel".
    /// </summary>
    private List<SelectOption<SystemLogLevel>> _allLevels = [];
    /// <summary>
    /// One option per SystemLogKind value, nullable so the filter's clear button can reset it to
    /// null.
    /// </summary>
    private List<SelectOption<SystemLogKind?>> _kinds = [];
    /// <summary>
    /// Source options loaded once in OnInitializedAsync, each labelled "kind · source". They are
    /// shared by the table filter and the add-source-level picker in Settings; if loading them
    /// fails, both lists stay empty.
    /// </summary>
    private List<SelectOption<string>> _sources = [];

    // Filer / Files
    private List<LogFileDto> _files = [];
    /// <summary>
    /// File currently tailed. RenderFiles highlights the row with the same name and shows its lines
    /// below the table.
    /// </summary>
    private LogFileTailDto? _tail;

    // Inställningar / Settings
    private SystemLogSettingsDto? _settings;
    /// <summary>
    /// Source chosen for a new per-source level. AddSourceLevel resets it to null, which disables
    /// the Add button again.
    /// </summary>
    private string? _newSource;
    /// <summary>
    /// Level paired with _newSource. It is not reset after adding, so the next addition starts from
    /// the same level.
    /// </summary>
    private SystemLogLevel _newLevel;

    /// <summary>
    /// Renders the title, the tab toolbar and the error line, then delegates to one tab renderer.
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders; a new
    /// frame needs its own unique number, in ascending order, in its code position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, (string)L["Logs.Title"])));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, (string)L["Logs.Title"]);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(11);
        // The active tab's button gets the primary style, the others an empty class.
        builder.AddComponentParameter(12, "CssClass", _tab == Tab.Entries ? "e-primary" : "");
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.Entries)));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(15, (string)L["Logs.Entries"])));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(17);
        builder.AddComponentParameter(18, "CssClass", _tab == Tab.Files ? "e-primary" : "");
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.Files)));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, (string)L["Logs.Files"])));
        builder.CloseComponent();
        // Settings is hidden for users without the manage permission, so ShowAsync(Tab.Settings)
        // is only reachable by managers.
        if (_manager)
        {
            builder.OpenComponent<SfButton>(22);
            builder.AddComponentParameter(23, "CssClass", _tab == Tab.Settings ? "e-primary" : "");
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.Settings)));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(b => b.AddContent(26, (string)L["Logs.Settings"])));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Errors show above whichever tab is active. A tab switch clears them in ShowAsync.
        if (_error is not null)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "app-error");
            builder.AddContent(29, _error);
            builder.CloseElement();
        }

        switch (_tab)
        {
            case Tab.Entries:
                RenderEntries(builder);
                break;
            case Tab.Files:
                RenderFiles(builder);
                break;
            case Tab.Settings:
                RenderSettings(builder);
                break;
        }
    }

    /// <summary>
    /// Renders the filter toolbar, the entry table with at most one expanded detail row, and the
    /// pager. All filter inputs use Value/ValueChanged/ValueExpression so they behave like two-way
    /// bindings on the private fields.
    /// </summary>
    private void RenderEntries(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "app-toolbar");

        builder.OpenComponent<SfDateTimePicker<DateTime?>>(32);
        builder.AddComponentParameter(33, "Placeholder", (string)L["Logs.From"]);
        builder.AddComponentParameter(34, "Width", "190px");
        builder.AddComponentParameter(35, "Value", _from);
        // Nullable DateTime binding. Clearing the picker stores null, and Query then omits "from".
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => _from = value));
        builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<DateTime?>>)(() => _from));
        builder.CloseComponent();

        builder.OpenComponent<SfDateTimePicker<DateTime?>>(39);
        builder.AddComponentParameter(40, "Placeholder", (string)L["Logs.To"]);
        builder.AddComponentParameter(41, "Width", "190px");
        builder.AddComponentParameter(42, "Value", _to);
        builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => _to = value));
        builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<DateTime?>>)(() => _to));
        builder.CloseComponent();

        // Clearing the level stores null, which removes the level parameter from the query.
        builder.OpenComponent<SfDropDownList<SystemLogLevel?, SelectOption<SystemLogLevel?>>>(46);
        builder.AddComponentParameter(47, "DataSource", (IEnumerable<SelectOption<SystemLogLevel?>>)_levels);
        builder.AddComponentParameter(48, "Width", "150px");
        builder.AddComponentParameter(49, "ShowClearButton", true);
        builder.AddComponentParameter(50, "Placeholder", (string)L["Logs.Level"]);
        builder.AddComponentParameter(51, "Value", _level);
        builder.AddComponentParameter(52, "ValueChanged", EventCallback.Factory.Create<SystemLogLevel?>(this, value => _level = value));
        builder.AddComponentParameter(53, "ValueExpression", (Expression<Func<SystemLogLevel?>>)(() => _level));
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(55);
            b.AddComponentParameter(56, "Value", "Value");
            b.AddComponentParameter(57, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SfDropDownList<SystemLogKind?, SelectOption<SystemLogKind?>>>(59);
        builder.AddComponentParameter(60, "DataSource", (IEnumerable<SelectOption<SystemLogKind?>>)_kinds);
        builder.AddComponentParameter(61, "Width", "150px");
        builder.AddComponentParameter(62, "ShowClearButton", true);
        builder.AddComponentParameter(63, "Placeholder", (string)L["Logs.Kind"]);
        builder.AddComponentParameter(64, "Value", _kind);
        builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<SystemLogKind?>(this, value => _kind = value));
        builder.AddComponentParameter(66, "ValueExpression", (Expression<Func<SystemLogKind?>>)(() => _kind));
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(68);
            b.AddComponentParameter(69, "Value", "Value");
            b.AddComponentParameter(70, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Source filter with typing-to-filter. The option value is the bare source string, without
        // the kind prefix shown in the label.
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(72);
        builder.AddComponentParameter(73, "DataSource", (IEnumerable<SelectOption<string>>)_sources);
        builder.AddComponentParameter(74, "Width", "190px");
        builder.AddComponentParameter(75, "ShowClearButton", true);
        builder.AddComponentParameter(76, "AllowFiltering", true);
        builder.AddComponentParameter(77, "Placeholder", (string)L["Logs.Source"]);
        builder.AddComponentParameter(78, "Value", _source);
        builder.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _source = value));
        builder.AddComponentParameter(80, "ValueExpression", (Expression<Func<string?>>)(() => _source));
        builder.AddAttribute(81, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(82);
            b.AddComponentParameter(83, "Value", "Value");
            b.AddComponentParameter(84, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SfTextBox>(86);
        builder.AddComponentParameter(87, "Placeholder", (string)L["Logs.Text"]);
        builder.AddComponentParameter(88, "Width", "200px");
        builder.AddComponentParameter(89, "Value", _text);
        builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _text = value));
        builder.AddComponentParameter(91, "ValueExpression", (Expression<Func<string?>>)(() => _text));
        builder.CloseComponent();

        builder.OpenComponent<SfTextBox>(93);
        builder.AddComponentParameter(94, "Placeholder", (string)L["Logs.User"]);
        builder.AddComponentParameter(95, "Width", "140px");
        builder.AddComponentParameter(96, "Value", _user);
        builder.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _user = value));
        builder.AddComponentParameter(98, "ValueExpression", (Expression<Func<string?>>)(() => _user));
        builder.CloseComponent();

        builder.OpenComponent<SfTextBox>(100);
        builder.AddComponentParameter(101, "Placeholder", (string)L["Logs.RequestId"]);
        builder.AddComponentParameter(102, "Width", "160px");
        builder.AddComponentParameter(103, "Value", _requestId);
        builder.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _requestId = value));
        builder.AddComponentParameter(105, "ValueExpression", (Expression<Func<string?>>)(() => _requestId));
        builder.CloseComponent();

        builder.OpenComponent<SfButton>(107);
        builder.AddComponentParameter(108, "CssClass", "e-primary");
        // Refresh always reloads page 1 with the current filters, because changed filters can
        // shrink the result below the current page.
        builder.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(1)));
        builder.AddAttribute(110, "ChildContent", (RenderFragment)(b => b.AddContent(111, (string)L["Common.Refresh"])));
        builder.CloseComponent();
        // Export is offered only to managers and uses the same filters as the table through Query.
        if (_manager)
        {
            builder.OpenComponent<SfButton>(112);
            builder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            builder.AddAttribute(114, "ChildContent", (RenderFragment)(b => b.AddContent(115, (string)L["Logs.Export"])));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Before the first successful load, or after a failed first load, only the toolbar is
        // shown.
        if (_page is not { } page)
            return;

        // Six header columns. The detail row's colspan of "6" must match this count.
        builder.OpenElement(116, "table");
        builder.AddAttribute(117, "class", "app-lines");
        builder.OpenElement(118, "thead");
        builder.OpenElement(119, "tr");
        builder.OpenElement(120, "th");
        builder.AddContent(121, (string)L["Logs.At"]);
        builder.CloseElement();
        builder.OpenElement(122, "th");
        builder.AddContent(123, (string)L["Logs.Level"]);
        builder.CloseElement();
        builder.OpenElement(124, "th");
        builder.AddContent(125, (string)L["Logs.Source"]);
        builder.CloseElement();
        builder.OpenElement(126, "th");
        builder.AddContent(127, (string)L["Logs.Message"]);
        builder.CloseElement();
        builder.OpenElement(128, "th");
        builder.AddContent(129, (string)L["Logs.User"]);
        builder.CloseElement();
        builder.OpenElement(130, "th");
        builder.AddContent(131, (string)L["Logs.Database"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(133, "tbody");
        // Each entry gives one row and, if it is the selected one, a second full-width detail row
        // directly below it.
        foreach (var entry in page.Items)
        {
            builder.OpenElement(134, "tr");
            builder.AddAttribute(135, "class", _selected?.Id == entry.Id ? "app-row-selected" : "");
            builder.OpenElement(136, "td");
            builder.OpenElement(137, "a");
            builder.AddAttribute(138, "href", "javascript:void(0)");
            // Clicking the timestamp toggles the detail row through SelectAsync.
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(entry)));
            // The time is converted to the browser's local time before formatting, so it can
            // differ from the stored value by the local offset.
            builder.AddContent(140, entry.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(142, "td");
            builder.OpenElement(143, "span");
            // Badge maps the level to an extra CSS class. The label comes from the
            // "Enum.SystemLogLevel." resource plus the enum name.
            builder.AddAttribute(144, "class", "app-badge " + Badge(entry.Level));
            builder.AddContent(145, (string)L["Enum.SystemLogLevel." + entry.Level]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(147, "td");
            builder.AddContent(148, (string)L["Enum.LogSourceKind." + entry.SourceKind]);
            builder.AddMarkupContent(149, " · ");
            builder.AddContent(150, entry.Source);
            // The kind badge is skipped for the enum's default (zero) value.
            if (entry.Kind != default)
            {
                builder.OpenElement(151, "span");
                builder.AddAttribute(152, "class", "app-badge");
                builder.AddContent(153, (string)L["Enum.SystemLogKind." + entry.Kind]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(155, "td");
            // Text chooses between a translated message key and the stored message.
            builder.AddContent(156, Text(entry));
            // A positive Repeated count adds a note rendered from the "Logs.Repeated" resource
            // with that count.
            if (entry.Repeated > 0)
            {
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "app-message");
                builder.AddContent(159, (string)L["Logs.Repeated", entry.Repeated]);
                builder.CloseElement();
            }
            // The exception text is shown inline in the table as well as in the detail row's pre
            // block.
            if (entry.Exception is { } exception)
            {
                builder.AddMarkupContent(160, "<br>");
                builder.OpenElement(161, "small");
                builder.AddAttribute(162, "class", "app-error");
                builder.AddContent(163, exception);
                builder.CloseElement();
            }
            // A link renders as an arrow-only anchor to the entry's Link value.
            if (entry.Link is { } link)
            {
                builder.OpenElement(164, "a");
                builder.AddAttribute(165, "href", link);
                builder.AddMarkupContent(166, " ↗");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(168, "td");
            builder.AddContent(169, entry.UserName);
            builder.CloseElement();
            builder.OpenElement(171, "td");
            builder.AddContent(172, entry.Database);
            builder.CloseElement();
            builder.CloseElement();

            // The detail row reads from the fetched _selected object rather than from the list
            // entry, so its fields reflect the single-entry response.
            if (_selected is { } selected && selected.Id == entry.Id)
            {
                builder.OpenElement(173, "tr");
                builder.OpenElement(174, "td");
                builder.AddAttribute(175, "colspan", "6");
                builder.OpenElement(176, "dl");
                builder.AddAttribute(177, "class", "app-summary");
                builder.OpenElement(178, "div");
                builder.OpenElement(179, "span");
                builder.AddAttribute(180, "class", "app-label");
                builder.AddContent(181, (string)L["Logs.Category"]);
                builder.CloseElement();
                builder.AddContent(182, selected.Category);
                builder.CloseElement();
                if (selected.RequestId is { } request)
                {
                    builder.OpenElement(183, "div");
                    builder.OpenElement(184, "span");
                    builder.AddAttribute(185, "class", "app-label");
                    builder.AddContent(186, (string)L["Logs.RequestId"]);
                    builder.CloseElement();
                    builder.AddContent(187, request);
                    builder.OpenElement(189, "a");
                    builder.AddAttribute(190, "href", "javascript:void(0)");
                    // Filters the table to this request id; see SameRequestAsync.
                    builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SameRequestAsync(request)));
                    builder.AddContent(192, (string)L["Logs.SameRequest"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (selected.Path is { } path)
                {
                    builder.OpenElement(193, "div");
                    builder.OpenElement(194, "span");
                    builder.AddAttribute(195, "class", "app-label");
                    builder.AddContent(196, (string)L["Logs.Path"]);
                    builder.CloseElement();
                    builder.AddContent(197, path);
                    builder.CloseElement();
                }
                if (selected.ClientAddress is { } address)
                {
                    builder.OpenElement(198, "div");
                    builder.OpenElement(199, "span");
                    builder.AddAttribute(200, "class", "app-label");
                    builder.AddContent(201, (string)L["Logs.Address"]);
                    builder.CloseElement();
                    builder.AddContent(202, address);
                    builder.CloseElement();
                }
                if (selected.JobRunId is { } jobRunId)
                {
                    builder.OpenElement(203, "div");
                    builder.OpenElement(204, "span");
                    builder.AddAttribute(205, "class", "app-label");
                    builder.AddContent(206, (string)L["Logs.JobRun"]);
                    builder.CloseElement();
                    // Points to the jobs page in general; the run id is only shown as the link
                    // text.
                    builder.OpenElement(207, "a");
                    builder.AddAttribute(208, "href", "admin/jobs");
                    builder.AddContent(209, (object)jobRunId);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Properties and exception details go into pre blocks so their line breaks and
                // spacing are kept.
                if (selected.Properties is { } properties)
                {
                    builder.OpenElement(210, "pre");
                    builder.AddAttribute(211, "class", "app-code");
                    builder.AddContent(212, properties);
                    builder.CloseElement();
                }
                if (selected.Exception is { } details)
                {
                    builder.OpenElement(213, "pre");
                    builder.AddAttribute(214, "class", "app-code");
                    builder.AddContent(215, details);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // Pager. The text shows the current page, the page count and the total. The page count is
        // ceil(Total / PageSize) with a floor of 1: Total 250 gives (250 + 99) / 100 = 3, and
        // Total 0 gives 1.
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(219);
        builder.AddComponentParameter(220, "CssClass", "e-small");
        // Previous is disabled on page 1, so LoadAsync(_pageNumber - 1) is never called with 0
        // from here.
        builder.AddComponentParameter(221, "Disabled", _pageNumber <= 1);
        builder.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(_pageNumber - 1)));
        builder.AddAttribute(223, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(224, "‹")));
        builder.CloseComponent();
        builder.OpenElement(226, "span");
        builder.AddContent(227, (string)L["Logs.Page", _pageNumber, Math.Max(1, (page.Total + PageSize - 1) / PageSize), page.Total]);
        builder.CloseElement();
        builder.OpenComponent<SfButton>(229);
        builder.AddComponentParameter(230, "CssClass", "e-small");
        // Next is disabled once this page reaches the total: page 3 with Total 250 gives 300 >=
        // 250, and page 2 with Total 200 gives 200 >= 200, so no empty page is requested.
        builder.AddComponentParameter(231, "Disabled", _pageNumber * PageSize >= page.Total);
        builder.AddComponentParameter(232, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(_pageNumber + 1)));
        builder.AddAttribute(233, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(234, "›")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the file list from _files, loaded by ShowAsync on every switch to this tab, and
    /// below it the tail of the selected file when _tail is set.
    /// </summary>
    private void RenderFiles(RenderTreeBuilder builder)
    {
        builder.OpenElement(235, "p");
        builder.AddAttribute(236, "class", "app-message");
        builder.AddContent(237, (string)L["Logs.FilesHint"]);
        builder.CloseElement();

        builder.OpenElement(239, "table");
        builder.AddAttribute(240, "class", "app-lines");
        builder.OpenElement(241, "thead");
        builder.OpenElement(242, "tr");
        builder.OpenElement(243, "th");
        builder.AddContent(244, (string)L["Logs.File"]);
        builder.CloseElement();
        builder.OpenElement(245, "th");
        builder.AddAttribute(246, "class", "app-number");
        builder.AddContent(247, (string)L["Logs.Size"]);
        builder.CloseElement();
        builder.OpenElement(248, "th");
        builder.AddContent(249, (string)L["Logs.Modified"]);
        builder.CloseElement();
        builder.AddMarkupContent(250, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(252, "tbody");
        foreach (var file in _files)
        {
            builder.OpenElement(253, "tr");
            builder.AddAttribute(254, "class", _tail?.Name == file.Name ? "app-row-selected" : "");
            builder.OpenElement(255, "td");
            builder.OpenElement(256, "a");
            builder.AddAttribute(257, "href", "javascript:void(0)");
            // Clicking a name fetches that file's tail. The row is highlighted by comparing the
            // name with _tail.
            builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TailAsync(file.Name)));
            builder.AddContent(259, file.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(261, "td");
            builder.AddAttribute(262, "class", "app-number");
            // Size in kilobytes rounded to a whole number, with the current culture's grouping:
            // 5000 bytes gives 4.88, shown as "5 kB".
            builder.AddContent(263, (file.Size / 1024d).ToString("N0"));
            builder.AddContent(264, " kB");
            builder.CloseElement();

            builder.OpenElement(266, "td");
            builder.AddContent(267, file.ModifiedAt.ToLocalTime().ToString("g"));
            builder.CloseElement();

            builder.OpenElement(269, "td");
            builder.AddAttribute(270, "class", "app-actions");
            // Download buttons are only rendered for managers.
            if (_manager)
            {
                builder.OpenComponent<SfButton>(271);
                builder.AddComponentParameter(272, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(273, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(file.Name)));
                builder.AddAttribute(274, "ChildContent", (RenderFragment)(b => b.AddContent(275, (string)L["Logs.Download"])));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Without a selected file, the tail section is not rendered.
        if (_tail is not { } tail)
            return;

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "app-toolbar");
        builder.OpenElement(278, "strong");
        builder.AddContent(279, tail.Name);
        builder.CloseElement();
        // When the server marks the tail as truncated, a note is shown with the number of lines
        // actually returned.
        if (tail.Truncated)
        {
            builder.OpenElement(280, "span");
            builder.AddAttribute(281, "class", "app-message");
            builder.AddContent(282, (string)L["Logs.TailOnly", tail.Lines.Count]);
            builder.CloseElement();
        }
        builder.OpenComponent<SfButton>(283);
        builder.AddComponentParameter(284, "CssClass", "e-small");
        // Refresh fetches the same file again, replacing _tail with the newer lines.
        builder.AddComponentParameter(285, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TailAsync(tail.Name)));
        builder.AddAttribute(286, "ChildContent", (RenderFragment)(b => b.AddContent(287, (string)L["Common.Refresh"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(289, "pre");
        builder.AddAttribute(290, "class", "app-code app-log-tail");
        // Lines are joined with '\n' inside a pre block, so each log line keeps its own row.
        builder.AddContent(291, string.Join('\n', tail.Lines));
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the settings form bound directly to the _settings object. Changes, including
    /// per-source removals and additions, stay local until Save.
    /// </summary>
    private void RenderSettings(RenderTreeBuilder builder)
    {
        // Nothing is shown until ShowAsync has fetched the settings; if that fetch fails, the tab
        // stays empty apart from the error.
        if (_settings is null)
            return;

        builder.OpenElement(292, "p");
        builder.AddAttribute(293, "class", "app-message");
        builder.AddContent(294, (string)L["Logs.SettingsHint"]);
        builder.CloseElement();

        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "app-form-columns");
        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "app-field");
        builder.OpenElement(300, "label");
        builder.AddAttribute(301, "class", "app-label");
        builder.AddContent(302, (string)L["Logs.MinimumLevel"]);
        builder.CloseElement();
        builder.OpenComponent<SfDropDownList<SystemLogLevel, SelectOption<SystemLogLevel>>>(304);
        builder.AddComponentParameter(305, "DataSource", (IEnumerable<SelectOption<SystemLogLevel>>)_allLevels);
        builder.AddComponentParameter(306, "Value", _settings.MinimumLevel);
        // Writes into the shared _settings instance. The null-forgiving operator relies on the
        // early return above, since this callback only exists while _settings was non-null at
        // render time.
        builder.AddComponentParameter(307, "ValueChanged", EventCallback.Factory.Create<SystemLogLevel>(this, value => _settings!.MinimumLevel = value));
        builder.AddComponentParameter(308, "ValueExpression", (Expression<Func<SystemLogLevel>>)(() => _settings!.MinimumLevel));
        builder.AddAttribute(309, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(310);
            b.AddComponentParameter(311, "Value", "Value");
            b.AddComponentParameter(312, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(314, "fieldset");
        builder.AddAttribute(315, "class", "app-fieldset");
        builder.OpenElement(316, "legend");
        builder.AddContent(317, (string)L["Logs.SourceLevels"]);
        builder.CloseElement();
        builder.OpenElement(319, "table");
        builder.AddAttribute(320, "class", "app-lines");
        builder.OpenElement(321, "tbody");
        // Iterates a ToList snapshot of the dictionary, and the remove button captures each source
        // by value.
        foreach (var (source, level) in _settings.SourceLevels.ToList())
        {
            builder.OpenElement(322, "tr");
            builder.OpenElement(323, "td");
            builder.AddContent(324, source);
            builder.CloseElement();
            builder.OpenElement(326, "td");
            builder.AddContent(327, (string)L["Enum.SystemLogLevel." + level]);
            builder.CloseElement();
            builder.OpenElement(329, "td");
            builder.OpenComponent<SfButton>(330);
            builder.AddComponentParameter(331, "CssClass", "e-small e-flat");
            // Removal only edits the local dictionary; the server keeps the old level until
            // SaveSettingsAsync.
            builder.AddComponentParameter(332, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _settings!.SourceLevels.Remove(source); }));
            builder.AddAttribute(333, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(334, "✕")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(336, "div");
        builder.AddAttribute(337, "class", "app-toolbar");
        // Reuses the source options loaded at startup, so only known sources can be picked here.
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(338);
        builder.AddComponentParameter(339, "DataSource", (IEnumerable<SelectOption<string>>)_sources);
        builder.AddComponentParameter(340, "Width", "200px");
        builder.AddComponentParameter(341, "AllowFiltering", true);
        builder.AddComponentParameter(342, "Placeholder", (string)L["Logs.Source"]);
        builder.AddComponentParameter(343, "Value", _newSource);
        builder.AddComponentParameter(344, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newSource = value));
        builder.AddComponentParameter(345, "ValueExpression", (Expression<Func<string?>>)(() => _newSource));
        builder.AddAttribute(346, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(347);
            b.AddComponentParameter(348, "Value", "Value");
            b.AddComponentParameter(349, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.OpenComponent<SfDropDownList<SystemLogLevel, SelectOption<SystemLogLevel>>>(351);
        builder.AddComponentParameter(352, "DataSource", (IEnumerable<SelectOption<SystemLogLevel>>)_allLevels);
        builder.AddComponentParameter(353, "Width", "150px");
        builder.AddComponentParameter(354, "Value", _newLevel);
        builder.AddComponentParameter(355, "ValueChanged", EventCallback.Factory.Create<SystemLogLevel>(this, value => _newLevel = value));
        builder.AddComponentParameter(356, "ValueExpression", (Expression<Func<SystemLogLevel>>)(() => _newLevel));
        builder.AddAttribute(357, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(358);
            b.AddComponentParameter(359, "Value", "Value");
            b.AddComponentParameter(360, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(362);
        builder.AddComponentParameter(363, "CssClass", "e-small");
        // Disabled until a source is chosen. AddSourceLevel repeats the check because the handler
        // can still be invoked directly.
        builder.AddComponentParameter(364, "Disabled", string.IsNullOrEmpty(_newSource));
        builder.AddComponentParameter(365, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSourceLevel));
        builder.AddAttribute(366, "ChildContent", (RenderFragment)(b => b.AddContent(367, (string)L["Common.Add"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(369, "fieldset");
        builder.AddAttribute(370, "class", "app-fieldset");
        builder.OpenElement(371, "legend");
        builder.AddContent(372, (string)L["Logs.Retention"]);
        builder.CloseElement();
        builder.OpenElement(374, "div");
        builder.AddAttribute(375, "class", "app-form-columns");

        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "app-field");
        builder.OpenElement(378, "label");
        builder.AddAttribute(379, "class", "app-label");
        builder.AddContent(380, (string)L["Logs.ErrorDays"]);
        builder.CloseElement();
        // Retention in days, limited by the control to 1–3650.
        builder.OpenComponent<SfNumericTextBox<int>>(381);
        builder.AddComponentParameter(382, "Format", "0");
        builder.AddComponentParameter(383, "Min", 1);
        builder.AddComponentParameter(384, "Max", 3650);
        builder.AddComponentParameter(385, "Value", _settings.ErrorDays);
        builder.AddComponentParameter(386, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings!.ErrorDays = value));
        builder.AddComponentParameter(387, "ValueExpression", (Expression<Func<int>>)(() => _settings!.ErrorDays));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(389, "div");
        builder.AddAttribute(390, "class", "app-field");
        builder.OpenElement(391, "label");
        builder.AddAttribute(392, "class", "app-label");
        builder.AddContent(393, (string)L["Logs.WarningDays"]);
        builder.CloseElement();
        builder.OpenComponent<SfNumericTextBox<int>>(394);
        builder.AddComponentParameter(395, "Format", "0");
        builder.AddComponentParameter(396, "Min", 1);
        builder.AddComponentParameter(397, "Max", 3650);
        builder.AddComponentParameter(398, "Value", _settings.WarningDays);
        builder.AddComponentParameter(399, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings!.WarningDays = value));
        builder.AddComponentParameter(400, "ValueExpression", (Expression<Func<int>>)(() => _settings!.WarningDays));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "app-field");
        builder.OpenElement(404, "label");
        builder.AddAttribute(405, "class", "app-label");
        builder.AddContent(406, (string)L["Logs.InformationDays"]);
        builder.CloseElement();
        builder.OpenComponent<SfNumericTextBox<int>>(407);
        builder.AddComponentParameter(408, "Format", "0");
        builder.AddComponentParameter(409, "Min", 1);
        builder.AddComponentParameter(410, "Max", 3650);
        builder.AddComponentParameter(411, "Value", _settings.InformationDays);
        builder.AddComponentParameter(412, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings!.InformationDays = value));
        builder.AddComponentParameter(413, "ValueExpression", (Expression<Func<int>>)(() => _settings!.InformationDays));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(415, "div");
        builder.AddAttribute(416, "class", "app-field");
        builder.OpenElement(417, "label");
        builder.AddAttribute(418, "class", "app-label");
        builder.AddContent(419, (string)L["Logs.DebugDays"]);
        builder.CloseElement();
        builder.OpenComponent<SfNumericTextBox<int>>(420);
        builder.AddComponentParameter(421, "Format", "0");
        builder.AddComponentParameter(422, "Min", 1);
        builder.AddComponentParameter(423, "Max", 3650);
        builder.AddComponentParameter(424, "Value", _settings.DebugDays);
        builder.AddComponentParameter(425, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings!.DebugDays = value));
        builder.AddComponentParameter(426, "ValueExpression", (Expression<Func<int>>)(() => _settings!.DebugDays));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(428, "div");
        builder.AddAttribute(429, "class", "app-field");
        builder.OpenElement(430, "label");
        builder.AddAttribute(431, "class", "app-label");
        builder.AddContent(432, (string)L["Logs.AuditDays"]);
        builder.CloseElement();
        builder.OpenComponent<SfNumericTextBox<int>>(433);
        builder.AddComponentParameter(434, "Format", "0");
        // Audit retention has a higher floor of 30 days than the other levels.
        builder.AddComponentParameter(435, "Min", 30);
        builder.AddComponentParameter(436, "Max", 3650);
        builder.AddComponentParameter(437, "Value", _settings.AuditDays);
        builder.AddComponentParameter(438, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings!.AuditDays = value));
        builder.AddComponentParameter(439, "ValueExpression", (Expression<Func<int>>)(() => _settings!.AuditDays));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(441, "div");
        builder.AddAttribute(442, "class", "app-actions");
        builder.OpenComponent<SfButton>(443);
        builder.AddComponentParameter(444, "CssClass", "e-primary");
        // Save sends the whole settings object, including source-level edits, in one PUT.
        builder.AddComponentParameter(445, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettingsAsync));
        builder.AddAttribute(446, "ChildContent", (RenderFragment)(b => b.AddContent(447, (string)L["Common.Save"])));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Startup order matters: the permission flag and option lists must exist before the first
    /// render of the filters. The opened marker and the source list are each wrapped in TryAsync,
    /// and LoadAsync(1) runs last so the table appears with the options already built.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Checked once. A permission change while the page is open is not picked up until the
        // component is created again.
        _manager = await HasPermissionAsync("core.logs.manage");
        // Filter labels are built from "Logs.FromLevel" with the translated level name passed as
        // its argument.
        _levels = [.. Enum.GetValues<SystemLogLevel>()
            .Select(l => new SelectOption<SystemLogLevel?>(l, L["Logs.FromLevel", L["Enum.SystemLogLevel." + l]]))];
        _allLevels = [.. Enum.GetValues<SystemLogLevel>()
            .Select(l => new SelectOption<SystemLogLevel>(l, (string)L["Enum.SystemLogLevel." + l]))];
        _kinds = [.. Enum.GetValues<SystemLogKind>()
            .Select(k => new SelectOption<SystemLogKind?>(k, (string)L["Enum.SystemLogKind." + k]))];

        // Markera loggen som öppnad. / Mark the log as opened.
        await TryAsync(() => Api.PostAsync("api/logs/opened"));
        // Each source label combines the translated source kind and the raw source name; the value
        // stays the raw name so it can be sent as-is in the query.
        await TryAsync(async () =>
        {
            var sources = await Api.GetAsync<List<SystemLogSourceDto>>("api/logs/sources");
            _sources = [.. sources.Select(s => new SelectOption<string>(s.Source,
                $"{L["Enum.LogSourceKind." + s.Kind]} · {s.Source}"))];
        });
        await LoadAsync(1);
    }

    /// <summary>
    /// Switches tabs and clears the error. Files are refetched on every visit. Settings are fetched
    /// only while _settings is null, so unsaved edits survive a tab switch and are replaced only by
    /// SaveSettingsAsync's reload.
    /// </summary>
    private async Task ShowAsync(Tab tab)
    {
        _tab = tab;
        _error = null;
        if (tab == Tab.Files)
            await TryAsync(async () => _files = await Api.GetAsync<List<LogFileDto>>("api/logs/files"));
        else if (tab == Tab.Settings && _settings is null)
            await TryAsync(async () => _settings = await Api.GetAsync<SystemLogSettingsDto>("api/logs/settings"));
    }

    /// <summary>
    /// Bygger frågesträngen med sida och filter.
    /// Builds the query string with page and filters.
    /// </summary>
    private string Query(int page)
    {
        // Page and page size always come first. Filters follow in a fixed order and are added only
        // when set, for example page 2 with level Warning and text " timeout " gives
        // "page=2&pageSize=100&level=Warning&text=timeout".
        var query = new List<string>
        {
            $"page={page}",
            $"pageSize={PageSize}"
        };
        // The DateTimeOffset conversion attaches the local offset for unspecified or local kinds.
        // Add escapes the round-trip text, so a "+" in the offset reaches the server as %2B and is
        // not read as a space.
        Add("from", _from is { } f0 ? new DateTimeOffset(f0).ToString("O") : null);
        Add("to", _to is { } t0 ? new DateTimeOffset(t0).ToString("O") : null);
        // Enums are sent by name, not by number.
        Add("level", _level?.ToString());
        Add("kind", _kind?.ToString());
        Add("source", _source);
        Add("text", _text);
        Add("user", _user);
        Add("requestId", _requestId);
        return string.Join('&', query);

        // Skips null, empty and whitespace-only values, trims the rest and percent-escapes them,
        // so user text cannot break the query string.
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
        }
    }

    /// <summary>
    /// Fetches one page with the current filters. The page is clamped to at least 1 both in the
    /// request and in _pageNumber. Only ApiException is caught here and turned into _error; other
    /// exceptions propagate to the caller.
    /// </summary>
    private async Task LoadAsync(int page)
    {
        _error = null;
        // The detail row is closed before loading, since the selected entry may not be on the new
        // page.
        _selected = null;
        try
        {
            _page = await Api.GetAsync<SystemLogPageDto>("api/logs?" + Query(Math.Max(1, page)));
            _pageNumber = Math.Max(1, page);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Visar eller döljer detaljerna för en rad. Shows or hides the details of a row.
    /// </summary>
    private async Task SelectAsync(SystemLogEntryDto entry)
    {
        // Clicking the open row again closes it without a request.
        if (_selected?.Id == entry.Id)
        {
            _selected = null;
            return;
        }
        // Opens a row by fetching the entry by id and storing the response in _selected.
        await TryAsync(async () => _selected = await Api.GetAsync<SystemLogEntryDto>($"api/logs/{entry.Id}"));
    }

    /// <summary>
    /// Visar alla poster med samma request-id; övriga filter rensas.
    /// Shows all entries with the same request id; other filters are cleared.
    /// </summary>
    private Task SameRequestAsync(string requestId)
    {
        // Sets the request id and clears every other filter, so the result is all entries for that
        // request from page 1. The request id text box shows the new value after rendering.
        _requestId = requestId;
        _from = _to = null;
        _level = null;
        _kind = null;
        _source = _text = _user = null;
        return LoadAsync(1);
    }

    private async Task ExportAsync()
    {
        await TryAsync(async () =>
        {
            // Export uses Query(1), so it carries the same filters as the table plus the page and
            // pageSize parameters.
            var bytes = await Api.GetBytesAsync("api/logs/export?" + Query(1));
            // The file name uses the browser's local time to the minute, so two exports within one
            // minute get the same name.
            await SaveAsync(bytes, "text/csv", $"logs-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        });
    }

    /// <summary>
    /// Requests the last 1000 lines of the named file. The name is escaped as one path segment, so
    /// separators in it cannot change the route.
    /// </summary>
    private Task TailAsync(string name) =>
        TryAsync(async () => _tail = await Api.GetAsync<LogFileTailDto>(
            "api/logs/files/" + Uri.EscapeDataString(name) + "?lines=1000"));

    private async Task DownloadAsync(string name)
    {
        await TryAsync(async () =>
        {
            // Downloads the whole file by name and saves it under the same name as plain text.
            var bytes = await Api.GetBytesAsync("api/logs/files/" + Uri.EscapeDataString(name) + "/download");
            await SaveAsync(bytes, "text/plain", name);
        });
    }

    /// <summary>
    /// Shared download step for export and file download. It passes the bytes and MIME type to one
    /// JavaScript function, then hands the returned string and the file name to a second.
    /// </summary>
    private async Task SaveAsync(byte[] bytes, string type, string fileName)
    {
        var url = await Js.InvokeAsync<string>("prilenix.createObjectUrl", bytes, type);
        await Js.InvokeVoidAsync("prilenix.downloadUrl", url, fileName);
    }

    /// <summary>
    /// Adds or replaces a per-source level in the local settings. The dictionary indexer overwrites
    /// an existing source, so adding the same source twice keeps one entry with the newer level.
    /// </summary>
    private void AddSourceLevel()
    {
        if (_settings is null || string.IsNullOrEmpty(_newSource))
            return;
        _settings.SourceLevels[_newSource] = _newLevel;
        _newSource = null;
    }

    private async Task SaveSettingsAsync()
    {
        // Saves with the "Common.Saved" key passed to TryAsync. Only when TryAsync reports true
        // are the settings fetched again, replacing the local object with what the server returns.
        if (await TryAsync(() => Api.PutAsync("api/logs/settings", _settings), "Common.Saved"))
            await TryAsync(async () => _settings = await Api.GetAsync<SystemLogSettingsDto>("api/logs/settings"));
    }

    /// <summary>
    /// Visningstext: meddelandenyckeln översätts i användarens kultur, annars visas det lagrade meddelandet.
    /// Display text: the message key is translated in the user's culture, otherwise the stored message is shown.
    /// </summary>
    private string Text(SystemLogEntryDto entry)
    {
        // With no message key, the stored Message is shown unchanged.
        var key = entry.MessageKey;
        if (key is not null)
        {
            var localized = L[key];
            // The key is used only when the localizer has a resource for it; otherwise the stored
            // message is the fallback.
            if (localized is not null && !localized.ResourceNotFound)
                return L[key, (entry.Arguments ?? [])
                        .Select(a => (object)(L["Error." + a] is { ResourceNotFound: false } e ? e.Value : a))
                        .ToArray()];
        }
        // Reached when the key is null or has no resource, so untranslatable entries still show
        // their stored text.
        return entry.Message;
    }

    /// <summary>
    /// Maps a level to a badge CSS class: Error and Critical use danger, Warning uses warning,
    /// Debug gets no extra class, and every other level falls through to success.
    /// </summary>
    private static string Badge(SystemLogLevel level) => level switch
    {
        SystemLogLevel.Error or SystemLogLevel.Critical => "app-badge-danger",
        SystemLogLevel.Warning => "app-badge-warning",
        SystemLogLevel.Debug => "",
        _ => "app-badge-success"
    };
}
