/*
 * Admin page that loads the plugin list from the API and shows it in a `SimpleList` grid with
 * descriptions in the current UI language. Each row gets badges for licence, distribution, load
 * errors and activity, plus actions to enable or disable the plugin. `OnInitializedAsync` and the
 * refresh callback both go through `LoadAsync`, which replaces `_plugins`, and the `Translated`
 * property derives the displayed copy from it. A successful enable or disable sends a PUT, sets
 * `_changed` and reloads the list. While `_changed` is set, the page shows a hint whose button
 * forces a full page load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Plugins;

namespace PrileNix.Client.Pages.Admin;

/// <summary>Lists the plugins of this installation. Activating and deactivating takes effect after a page reload.</summary>
[Authorize(Policy = "Permission:core.plugins.manage")]
[Route("/admin/plugins")]
public class Plugins : PrileNix.Contracts.Client.PluginComponentBase
{
    /// <summary>
    /// Used only by `Reload`, which navigates to the current URI with a forced load.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Built once in the constructor. The lambdas call the instance method `SetEnabledAsync`, so
    /// each action works on the row it is invoked for.
    /// </summary>
    private readonly IReadOnlyList<ListAction<PluginInfo>> _actions;

    /// <summary>
    /// Replaced as a whole by each successful `LoadAsync` and never mutated in place; the cache in
    /// `Translated` relies on that reference changing.
    /// </summary>
    private List<PluginInfo> _plugins = [];
    private List<PluginInfo> _translated = [];
    /// <summary>
    /// Null until `Translated` is first read, then holds the list instance and language the cached
    /// `_translated` was built from.
    /// </summary>
    private (List<PluginInfo> List, string Language)? _translatedFrom;
    /// <summary>
    /// Set after a successful save and never cleared here, so the reload hint stays until the
    /// forced reload recreates the page.
    /// </summary>
    private bool _changed;

    public Plugins()
    {
        // Enable is offered only for a disabled plugin that is licensed and has no
        // `NotDistributed` reason; disable is offered for any enabled plugin. A plugin that is
        // both enabled and unlicensed therefore still shows disable.
        _actions =
        [
            SimpleListActions.Action<PluginInfo>("plugins.enable", "Plugins.Enable", "e-icons e-check", p => SetEnabledAsync(p, true),
                placement: ListActionPlacement.Both, when: p => !p.Enabled && p.Licensed && p.NotDistributed is null, ActionColor.Success),
            SimpleListActions.Action<PluginInfo>("plugins.disable", "Plugins.Disable", "e-icons e-close", p => SetEnabledAsync(p, false),
                placement: ListActionPlacement.Both, when: p => p.Enabled),
        ];
    }

    // The catalogue passes its descriptions for every language; the translated list is rebuilt
    // only when the loaded list or the UI language changes.
    private List<PluginInfo> Translated
    {
        get
        {
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The pattern fails while the cache is null, so the first read always builds. A reload
            // swaps `_plugins` for a new instance and fails the reference check. A language
            // switch, for example from "en" to "de", fails the string comparison.
            if (_translatedFrom is not (var list, var remembered) || ReferenceEquals(list, _plugins) == false || remembered != language)
            {
                // `with` yields a copy whose `Description` is the entry for the two-letter
                // language. A plugin without that key is passed through unchanged, so a plugin
                // holding only a "de" entry keeps its default `Description` under "fr".
                _translated = _plugins.Select(p => p.Descriptions.TryGetValue(language, out var d)
                    ? p with { Description = d } : p).ToList();
                _translatedFrom = (_plugins, language);
            }
            return _translated;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title and the `h1` use the same localized key.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["Plugins.Title"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["Plugins.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "app-message");
        builder.AddContent(9, L["Plugins.PerDatabase"].Value);
        builder.CloseElement();

        // Shown only after at least one enable or disable call succeeded.
        if (_changed)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "app-message");
            builder.AddContent(12, L["Plugins.ReloadHint"].Value);
            builder.AddMarkupContent(13, "\n        ");
            builder.OpenComponent<SfButton>(14);
            builder.AddComponentParameter(15, "CssClass", "e-small e-primary");
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(button => button.AddContent(18, L["Plugins.Reload"].Value)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<SimpleList<PluginInfo>>(19);
        // The getter runs on every render; the cache keeps it from re-projecting the list unless
        // the source or language changed.
        builder.AddComponentParameter(20, "Items", (IEnumerable<PluginInfo>)Translated);
        // Refreshing from the list re-fetches from the API through the same path as
        // initialization.
        builder.AddComponentParameter(21, "OnRefresh", (Func<Task>)LoadAsync);
        // Search matches the translated description, not the raw per-language dictionary.
        builder.AddComponentParameter(22, "SearchText", (Func<PluginInfo, string>)(p => p.Name + " " + p.Description));
        builder.AddComponentParameter(23, "Actions", _actions);
        // Rows count as inactive from `Active` alone, independent of `Enabled`.
        builder.AddComponentParameter(24, "Inactive", (Func<PluginInfo, bool>)(p => !p.Active));
        builder.AddAttribute(25, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match frames. The gaps here
    /// (31–39, 55–60, 66–74, 87–104) are the numbers used inside the cell builders.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<GridColumn>(26);
        columns.AddComponentParameter(27, "Field", "Name");
        columns.AddComponentParameter(28, "HeaderText", L["Common.Name"].Value);
        columns.AddComponentParameter(29, "Width", "160");
        // The grid passes the row as `object`, so each template casts it back to `PluginInfo`
        // before building the cell.
        columns.AddAttribute(30, "Template", (RenderFragment<object>)(context => cell => BuildNameCell(cell, (PluginInfo)context)));
        columns.CloseComponent();
        columns.AddMarkupContent(40, "\n        ");

        columns.OpenComponent<GridColumn>(41);
        columns.AddComponentParameter(42, "Field", "Version");
        columns.AddComponentParameter(43, "HeaderText", L["Common.Version"].Value);
        columns.AddComponentParameter(44, "Width", "100");
        columns.CloseComponent();
        columns.AddMarkupContent(45, "\n        ");

        columns.OpenComponent<GridColumn>(46);
        columns.AddComponentParameter(47, "Field", "Description");
        columns.AddComponentParameter(48, "HeaderText", L["Common.Description"].Value);
        columns.AddComponentParameter(49, "MinWidth", "280");
        columns.CloseComponent();
        columns.AddMarkupContent(50, "\n        ");

        columns.OpenComponent<GridColumn>(51);
        columns.AddComponentParameter(52, "HeaderText", L["Plugins.Dependencies"].Value);
        columns.AddComponentParameter(53, "Width", "170");
        columns.AddAttribute(54, "Template", (RenderFragment<object>)(context => cell => BuildDependenciesCell(cell, (PluginInfo)context)));
        columns.CloseComponent();
        columns.AddMarkupContent(61, "\n        ");

        columns.OpenComponent<GridColumn>(62);
        columns.AddComponentParameter(63, "HeaderText", L["Plugins.Loaded"].Value);
        columns.AddComponentParameter(64, "Width", "120");
        columns.AddAttribute(65, "Template", (RenderFragment<object>)(context => cell => BuildLoadedCell(cell, (PluginInfo)context)));
        columns.CloseComponent();
        columns.AddMarkupContent(75, "\n        ");

        columns.OpenComponent<GridColumn>(76);
        columns.AddComponentParameter(77, "HeaderText", L["Plugins.Enabled"].Value);
        columns.AddComponentParameter(78, "Width", "110");
        columns.AddAttribute(79, "Template", (RenderFragment<object>)(context => cell =>
        {
            cell.OpenComponent<YesNoBadge>(80);
            cell.AddComponentParameter(81, "Value", ((PluginInfo)context).Enabled);
            cell.CloseComponent();
        }));
        columns.CloseComponent();
        columns.AddMarkupContent(82, "\n        ");

        columns.OpenComponent<GridColumn>(83);
        columns.AddComponentParameter(84, "HeaderText", L["Plugins.Active"].Value);
        columns.AddComponentParameter(85, "Width", "150");
        columns.AddAttribute(86, "Template", (RenderFragment<object>)(context => cell => BuildActiveCell(cell, (PluginInfo)context)));
        columns.CloseComponent();
    }

    private void BuildNameCell(RenderTreeBuilder cell, PluginInfo plugin)
    {
        cell.AddContent(31, plugin.Name);
        // Paid plugins get a badge whose tooltip carries the explanatory text.
        if (plugin.RequiresLicense)
        {
            cell.OpenElement(32, "span");
            cell.AddAttribute(33, "class", "app-badge");
            cell.AddAttribute(34, "title", L["Plugins.PaidHint"].Value);
            cell.AddContent(35, L["Plugins.Paid"].Value);
            cell.CloseElement();
        }
        // The distribution badge appears only for a non-default distribution value; its tooltip
        // lists the plugin's customers separated by commas.
        if (plugin.Distribution != default(PluginDistribution))
        {
            cell.OpenElement(36, "span");
            cell.AddAttribute(37, "class", "app-badge app-badge-info");
            cell.AddAttribute(38, "title", string.Join(", ", plugin.Customers));
            cell.AddContent(39, L.Enum<PluginDistribution>(plugin.Distribution));
            cell.CloseElement();
        }
    }

    private void BuildDependenciesCell(RenderTreeBuilder cell, PluginInfo plugin)
    {
        // With no dependencies this adds an empty string, leaving the cell blank apart from any
        // requirements line.
        cell.AddContent(55, string.Join(", ", plugin.Dependencies));
        if (plugin.Requirements.Count > 0)
        {
            cell.OpenElement(56, "div");
            cell.AddAttribute(57, "class", "app-message");
            cell.AddContent(58, L["Plugins.Requires"].Value);
            cell.AddContent(59, ": ");
            cell.AddContent(60, string.Join(", ", plugin.Requirements));
            cell.CloseElement();
        }
    }

    private void BuildLoadedCell(RenderTreeBuilder cell, PluginInfo plugin)
    {
        // A load error takes precedence over the `Loaded` flag. The message goes into the tooltip
        // and is also printed below the badge, and the method returns before the yes/no badge is
        // added.
        if (plugin.Error is not null)
        {
            cell.OpenElement(66, "span");
            cell.AddAttribute(67, "class", "app-badge app-badge-danger");
            cell.AddAttribute(68, "title", plugin.Error);
            cell.AddContent(69, L["Plugins.Error"].Value);
            cell.CloseElement();
            cell.OpenElement(70, "div");
            cell.AddAttribute(71, "class", "app-message");
            cell.AddContent(72, plugin.Error);
            cell.CloseElement();
            return;
        }
        cell.OpenComponent<YesNoBadge>(73);
        cell.AddComponentParameter(74, "Value", plugin.Loaded);
        cell.CloseComponent();
    }

    private void BuildActiveCell(RenderTreeBuilder cell, PluginInfo plugin)
    {
        // The checks run in priority order, and the first match returns. Example: a plugin that is
        // licensed, distributed, enabled and loaded but not active falls through to the
        // dependency-off warning. The same plugin with `Enabled` false shows plain "No".
        if (plugin.Active)
        {
            cell.OpenElement(87, "span");
            cell.AddAttribute(88, "class", "app-badge app-badge-success");
            cell.AddContent(89, L["Common.Yes"].Value);
            cell.CloseElement();
            return;
        }
        if (plugin.NotDistributed is { } reason)
        {
            cell.OpenElement(90, "span");
            cell.AddAttribute(91, "class", "app-badge app-badge-warning");
            // The tooltip key is built from the reason text under the `Error.` prefix, with the
            // plugin name passed as a format argument.
            cell.AddAttribute(92, "title", L["Error." + reason, plugin.Name].Value);
            cell.AddContent(93, L["Plugins.NotDistributed"].Value);
            cell.CloseElement();
            return;
        }
        if (!plugin.Licensed)
        {
            cell.OpenElement(94, "span");
            cell.AddAttribute(95, "class", "app-badge app-badge-warning");
            cell.AddAttribute(96, "title", L["Plugins.NotLicensedHint"].Value);
            cell.AddContent(97, L["Plugins.NotLicensed"].Value);
            cell.CloseElement();
            return;
        }
        if (plugin.Enabled && plugin.Loaded)
        {
            cell.OpenElement(98, "span");
            cell.AddAttribute(99, "class", "app-badge app-badge-warning");
            cell.AddAttribute(100, "title", L["Plugins.DependencyOff"].Value);
            cell.AddContent(101, L["Plugins.DependencyOffShort"].Value);
            cell.CloseElement();
            return;
        }
        cell.OpenElement(102, "span");
        cell.AddAttribute(103, "class", "app-badge");
        cell.AddContent(104, L["Common.No"].Value);
        cell.CloseElement();
    }

    /// <summary>
    /// Loads the list before the first data-bearing render; until then `_plugins` is empty.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// The assignment runs only after the awaited GET returns, so a failed request leaves the
    /// previous `_plugins` and its cached translation in place.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () => _plugins = await Api.GetAsync<List<PluginInfo>>("api/plugins"));

    private async Task SetEnabledAsync(PluginInfo plugin, bool enabled)
    {
        // `TryAsync` reports success as a bool, and `Plugins.Saved` is the localization key passed
        // with it. On failure neither the flag nor the list changes.
        if (await TryAsync(() => Api.PutAsync($"api/plugins/{plugin.Id}", new SetPluginEnabledRequest(enabled)), "Plugins.Saved"))
        {
            _changed = true;
            // Reloading picks up the server's new `Enabled` and `Active` values. This replaces
            // `_plugins` and thereby invalidates the translation cache.
            await LoadAsync();
        }
    }

    /// <summary>Re-reads the page so the menu, the messages and the plugin pages reflect the new state.</summary>
    private void Reload() => Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
}
