/*
 * Renders a toolbar of list actions around a page-supplied body, and asks for confirmation in a
 * modal dialog before running any action that carries a confirm key. Actions are filtered by the
 * user's permission claims and by enabled document types into a cached visible list. That list is
 * rebuilt whenever parameters arrive or document types change. Rendering groups the list, ranks
 * the groups, and splits each group into plain buttons and an overflow drop-down. Button clicks,
 * menu selections and a `do` query parameter all go through StartAsync, which either opens the
 * confirmation or runs the action, while a busy flag blocks a second run during an awaited one.
 * Change events from appearance and document types are subscribed on initialization and released
 * on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.SplitButtons;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// Markup is built in code, so each sequence number below must stay fixed for its call site, or the
/// renderer's diffing will mismatch elements.
/// </summary>
public class ListRibbon : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the output of Filter. Lookups by key from the query string and from menu selections
    /// search only this list, so a filtered-out action cannot be started by key.
    /// </summary>
    private IReadOnlyList<RibbonAction> _visible = Array.Empty<RibbonAction>();
    /// <summary>
    /// A non-null value makes the confirmation dialog render. It is cleared by Yes (in RunAsync),
    /// by No, or by closing the dialog.
    /// </summary>
    private RibbonAction? _confirming;
    /// <summary>
    /// True while RunAsync awaits an action. It disables the bar's buttons and the More drop-down,
    /// and makes RunAsync and the query-string start return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays null when no authentication state cascades, and then every action with a Permission is
    /// filtered out.
    /// </summary>
    private ClaimsPrincipal? _user;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IDocumentTypes DocumentTypes { get; set; } = default!;

    [Inject]
    private IListAppearance Appearance { get; set; } = default!;

    [Inject]
    private IStringLocalizer L { get; set; } = default!;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    [Parameter]
    public IReadOnlyList<RibbonAction> Actions { get; set; } = Array.Empty<RibbonAction>();

    [Parameter]
    public RenderFragment? Tools { get; set; }

    [Parameter]
    public RenderFragment? Info { get; set; }

    // Content rendered in the body beside the bar (a panel the page renders itself).
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    // When null it follows the user's appearance setting; `Position` overrides that for this one bar.
    [Parameter]
    public RibbonPosition? Position { get; set; }

    private RibbonPosition Current => Position ?? Appearance.Position;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reading the position once keeps both placement checks consistent within one render.
        var position = Current;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-ribbon-host app-ribbon-" + position.ToString().ToLowerInvariant());

        // Top and Left put the bar before the body, and Bottom and Right put it after; any other
        // value renders no bar at all.
        if (position is RibbonPosition.Top or RibbonPosition.Left)
        {
            builder.AddContent(2, Bar);
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-ribbon-body");
        builder.AddContent(5, ChildContent);
        builder.CloseElement();

        if (position is RibbonPosition.Bottom or RibbonPosition.Right)
        {
            builder.AddContent(6, Bar);
        }

        builder.CloseElement();

        // Copying the field into a local lets the dialog lambdas keep the action after
        // `_confirming` is later cleared.
        if (_confirming is not { } pending)
        {
            return;
        }

        builder.OpenComponent<SfDialog>(7);
        builder.AddComponentParameter(8, "Visible", true);
        // Closing the dialog another way, such as with the close icon, reports false; clearing the
        // pending action then drops the dialog on the next render.
        builder.AddComponentParameter(9, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
        {
            if (!visible)
            {
                _confirming = null;
            }
        }));
        builder.AddComponentParameter(10, "IsModal", true);
        builder.AddComponentParameter(11, "Width", "420px");
        builder.AddComponentParameter(12, "ShowCloseIcon", true);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(14);
            dialog.AddAttribute(15, "Header", (RenderFragment)(header => header.AddContent(16, L[pending.LabelKey].Value)));
            dialog.AddAttribute(17, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(18, "p");
                // ConfirmKey is non-null here because StartAsync sets `_confirming` only for
                // actions that have one.
                content.AddContent(19, L[pending.ConfirmKey!].Value);
                content.CloseElement();
            }));
            dialog.AddAttribute(20, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(21);
                footer.AddComponentParameter(22, "CssClass", ColorCss(pending.Color));
                // RunAsync clears `_confirming` and rechecks the busy and enabled state before
                // running.
                footer.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(pending)));
                footer.AddAttribute(24, "ChildContent", (RenderFragment)(yes => yes.AddContent(25, L["Common.Yes"].Value)));
                footer.CloseComponent();

                footer.AddMarkupContent(26, " ");

                footer.OpenComponent<SfButton>(27);
                // Only the pending action is cleared; the callback's re-render removes the dialog.
                footer.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirming = null; }));
                footer.AddAttribute(29, "ChildContent", (RenderFragment)(no => no.AddContent(30, L["Common.No"].Value)));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // These handlers are removed in Dispose.
        Appearance.Changed += OnAppearanceChanged;
        DocumentTypes.Changed += OnDocumentTypesChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Authentication state is awaited on every parameter set, so the filter always uses the
        // current user.
        _user = AuthenticationState is not null ? (await AuthenticationState).User : null;
        Filter();
    }

    /// <summary>
    /// A null Actions counts as empty. An action with Permission "p" passes only if the user has a
    /// claim of type "permission" with value "p". An action with a DocumentType passes only while
    /// that type is enabled.
    /// </summary>
    private void Filter() =>
        _visible = (Actions ?? Array.Empty<RibbonAction>())
            .Where(a => a.Permission is null || (_user?.HasClaim("permission", a.Permission) ?? false))
            .Where(a => a.DocumentType is null || DocumentTypes.IsEnabled(a.DocumentType))
            .ToList();

    // `?do=<key>` in the address starts that action once; the parameter is then removed from the address.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs after every render, not just the first, so a cheap substring test comes before
        // any parsing.
        if (!Navigation.Uri.Contains("do=", StringComparison.Ordinal))
        {
            return;
        }

        var key = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query)["do"];

        // A missing key, a busy ribbon, or a key that is not a visible, enabled action is ignored,
        // and the parameter then stays in the address.
        if (key is null || _busy || _visible.FirstOrDefault(a => a.Key == key) is not { IsEnabled: true } action)
        {
            return;
        }

        // Removing the parameter before starting, and replacing the history entry, stops later
        // renders and the back button from starting it again.
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("do", (string?)null), replace: true);

        await StartAsync(action);

        // OnAfterRenderAsync does not re-render by itself; this call shows the dialog or the busy
        // state.
        StateHasChanged();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnAppearanceChanged() => InvokeAsync(StateHasChanged);

    private void OnDocumentTypesChanged() => InvokeAsync(() =>
    {
        // Enablement of document types feeds Filter, so the visible list has to be rebuilt before
        // re-rendering.
        Filter();

        StateHasChanged();
    });

    private RenderFragment Bar => builder =>
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "app-ribbon");
        builder.AddAttribute(33, "role", "toolbar");
        builder.AddAttribute(34, "aria-label", L["Lists.Ribbon"].Value);

        foreach (var (group, items) in Groups())
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "app-ribbon-group");

            // Tools always lead the group named "filter"; Groups adds that group when Tools exist
            // but no action belongs to it.
            if (group == "filter")
            {
                builder.AddContent(37, Tools);
            }

            foreach (var action in items.Where(a => !a.InMenu))
            {
                // The button is disabled by the action's own state or by any run in progress.
                var enabled = action.IsEnabled && !_busy;
                // A disabled action with a hint key shows the hint as its tooltip; otherwise the
                // label is shown.
                var title = action.IsEnabled || action.DisabledHintKey is null ? L[action.LabelKey].Value : L[action.DisabledHintKey].Value;

                builder.OpenComponent<SfButton>(38);
                builder.AddComponentParameter(39, "CssClass", "app-ribbon-button " + ColorCss(action.Color));
                builder.AddComponentParameter(40, "IconCss", action.Icon);
                builder.AddComponentParameter(41, "Disabled", !enabled);
                builder.AddComponentParameter(42, "title", title);
                builder.AddComponentParameter(43, "aria-label", L[action.LabelKey]);
                builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAsync(action)));
                builder.AddAttribute(45, "ChildContent", (RenderFragment)(label =>
                {
                    label.OpenElement(46, "span");
                    label.AddAttribute(47, "class", "app-ribbon-label");
                    label.AddContent(48, L[action.LabelKey].Value);
                    label.CloseElement();
                }));
                builder.CloseComponent();
            }

            // Actions marked InMenu go into a per-group More drop-down, which renders only when
            // the group has at least one.
            var more = items.Where(a => a.InMenu).ToList();

            if (more is { Count: > 0 })
            {
                builder.OpenComponent<SfDropDownButton>(49);
                builder.AddComponentParameter(50, "CssClass", "app-ribbon-button app-ribbon-more");
                builder.AddComponentParameter(51, "IconCss", "e-icons e-more-vertical-1");
                // While busy the whole drop-down is disabled; otherwise each item follows only its
                // own IsEnabled.
                builder.AddComponentParameter(52, "Disabled", _busy);
                builder.AddComponentParameter(53, "Content", L["Lists.Ribbon.More"].Value);
                builder.AddComponentParameter(54, "title", L["Lists.Ribbon.More"]);
                builder.AddComponentParameter(55, "aria-label", L["Lists.Ribbon.More"]);
                builder.AddAttribute(56, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<DropDownButtonEvents>(57);
                    menu.AddComponentParameter(58, "ItemSelected", EventCallback.Factory.Create<MenuEventArgs>(this, SelectedAsync));
                    menu.CloseComponent();

                    menu.AddMarkupContent(59, " ");

                    menu.OpenComponent<DropDownMenuItems>(60);
                    menu.AddAttribute(61, "ChildContent", (RenderFragment)(entries =>
                    {
                        foreach (var item in more)
                        {
                            entries.OpenComponent<DropDownMenuItem>(62);
                            // The item Id carries the action key, which SelectedAsync uses to find
                            // the action again.
                            entries.AddComponentParameter(63, "Id", item.Key);
                            entries.AddComponentParameter(64, "Text", L[item.LabelKey].Value);
                            entries.AddComponentParameter(65, "IconCss", item.Icon);
                            entries.AddComponentParameter(66, "Disabled", !item.IsEnabled);
                            entries.AddComponentParameter(67, "HtmlAttributes", new Dictionary<string, object> { ["class"] = $"app-action-{item.Color.ToString().ToLowerInvariant()}" });
                            entries.CloseComponent();
                        }
                    }));
                    menu.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        if (Info is not null)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "app-ribbon-info");
            builder.AddContent(70, Info);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Example: actions in groups "edit" (Order 2, 1) and "export", with Tools set. The result is
    /// "edit" sorted to Order 1 then 2, "export", and an empty "filter" group, all ordered by
    /// RibbonGroups.Rank.
    /// </summary>
    private IEnumerable<(string Group, List<RibbonAction> Items)> Groups()
    {
        var groups = _visible
            .GroupBy(a => a.Group)
            .Select(g => (g.Key, g.OrderBy(a => a.Order).ToList()))
            .ToList();

        // A provided Tools fragment needs a filter group even when no action is one.
        if (Tools is not null && groups.All(g => g.Key != "filter"))
        {
            groups.Add(("filter", new List<RibbonAction>()));
        }

        return groups.OrderBy(g => RibbonGroups.Rank(g.Key));
    }

    /// <summary>
    /// Any color without a case maps to an empty string, so no color class is added.
    /// </summary>
    internal static string ColorCss(ActionColor color) => color switch
    {
        ActionColor.Primary => "e-primary",
        ActionColor.Success => "e-success",
        ActionColor.Warning => "e-warning",
        ActionColor.Danger => "e-danger",
        ActionColor.Info => "e-info",
        _ => "",
    };

    /// <summary>
    /// A selected Id that matches no visible action does nothing.
    /// </summary>
    private Task SelectedAsync(MenuEventArgs args) =>
        _visible.FirstOrDefault(a => a.Key == args.Item.Id) is { } action ? StartAsync(action) : Task.CompletedTask;

    /// <summary>
    /// Actions with a ConfirmKey only open the dialog here; the dialog's Yes button runs them
    /// later.
    /// </summary>
    private Task StartAsync(RibbonAction action)
    {
        if (action.ConfirmKey is not null)
        {
            _confirming = action;

            return Task.CompletedTask;
        }

        return RunAsync(action);
    }

    private async Task RunAsync(RibbonAction action)
    {
        // Clearing first closes the dialog even when the checks below skip the run.
        _confirming = null;

        // State can change between the render and the click, so busy and enabled are checked again
        // here.
        if (_busy || !action.IsEnabled)
        {
            return;
        }

        _busy = true;

        try
        {
            // The callback is delivered to Receiver, or else to the delegate's target, when either
            // implements IHandleEvent; for a ComponentBase receiver that component re-renders
            // after the call. Otherwise this ribbon handles it.
            var receiver = (action.Receiver ?? action.Run.Target) as IHandleEvent;

            await EventCallback.Factory.Create(receiver is not null ? receiver : this, action.Run).InvokeAsync();
        }
        finally
        {
            // The finally block resets the flag even if the action throws, so the bar does not
            // stay disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Unsubscribing stops the injected services from calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        Appearance.Changed -= OnAppearanceChanged;
        DocumentTypes.Changed -= OnDocumentTypesChanged;
    }
}
