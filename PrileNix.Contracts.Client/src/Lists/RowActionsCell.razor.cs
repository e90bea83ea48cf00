/*
 * Shows one table row's actions as buttons plus a "more" drop-down menu, limited to the actions
 * that apply to the row, and can put a yes/no dialog in front of an action before it runs.
 * OnParametersSet picks the arrangement, either the one passed in or one derived from Actions, and
 * BuildRenderTree looks up each arranged key through Applying. Clicks on buttons and on menu items
 * both go to StartAsync. It either records the action in _confirming, so the next render shows the
 * modal, or calls RunAsync. While a run is in progress, _busy disables every button and the menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.SplitButtons;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// Renders a list row's actions per its <see cref="ListActionsArrangement"/>: the button actions as
/// buttons, the rest in a "more" drop-down menu. An action with a confirm key asks yes/no in a modal
/// dialog, rendered after the actions, before it runs.
/// </summary>
public class RowActionsCell<TRow> : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public TRow Row { get; set; }

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<ListAction<TRow>> Actions { get; set; } = [];

    /// <summary>
    /// Where each action sits; absent = the default arrangement (<see cref="ListActionsExtensions.Arrange{TRow}"/>
    /// of <see cref="Actions"/>).
    /// </summary>
    [Parameter]
    public ListActionsArrangement Arrangement { get; set; }

    /// <summary>
    /// Shows the buttons that have an icon as icon-only buttons.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    [Inject]
    private IStringLocalizer L { get; set; }

    /// <summary>
    /// Starts as an empty arrangement that uses the icon-and-label style, and OnParametersSet
    /// replaces it.
    /// </summary>
    private ListActionsArrangement _arrangement = new([], [], ListButtonStyle.IconAndLabel);
    /// <summary>
    /// Set to true for the whole time RunAsync awaits a handler. It disables the buttons and the
    /// menu, and any run that starts meanwhile returns without doing anything.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Holds the action that is waiting for a yes/no answer. When it is not null, BuildRenderTree
    /// adds the dialog after the actions.
    /// </summary>
    private ListAction<TRow> _confirming;

    protected override void OnParametersSet()
    {
        // Recomputed every time parameters are set, so a new Actions list without an Arrangement
        // gets a fresh default arrangement.
        _arrangement = Arrangement ?? Actions.Arrange();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-row-actions");

        foreach (ListAction<TRow> action in Applying(_arrangement.Buttons))
        {
            // The && binds tighter than ||, so a button is icon-only under the Icon style, or when
            // Compact is set and the action has an icon. For example, IconAndLabel with Compact
            // true and Icon null gives false.
            bool iconOnly = _arrangement.ButtonStyle == ListButtonStyle.Icon || action.Icon is not null && Compact;

            builder.OpenComponent<SfButton>(2);
            builder.AddComponentParameter(3, "CssClass", ButtonCss(action, iconOnly));
            builder.AddComponentParameter(4, "IconCss", action.Icon);
            builder.AddComponentParameter(5, "Disabled", _busy);
            builder.AddComponentParameter(6, "title", L[action.LabelKey]);
            builder.AddComponentParameter(7, "aria-label", L[action.LabelKey]);
            builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAsync(action)));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(label =>
            {
                // The label is left out only when the button is icon-only and actually has an
                // icon. An iconless action under the Icon style still shows its label, so the
                // button is never blank.
                if (!iconOnly || action.Icon is null)
                {
                    label.OpenElement(10, "span");
                    label.AddAttribute(11, "class", "app-row-action-label");
                    label.AddContent(12, L[action.LabelKey]);
                    label.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        // Turned into a list because the count check, the index lookups for separators and the
        // item fragment all use it.
        List<ListAction<TRow>> menu = Applying(_arrangement.Menu).ToList();

        if (menu.Count > 0)
        {
            builder.OpenComponent<SfDropDownButton>(13);
            builder.AddComponentParameter(14, "CssClass", "e-small e-caret-hide app-row-menu");
            builder.AddComponentParameter(15, "IconCss", "e-icons e-more-vertical-1");
            builder.AddComponentParameter(16, "Disabled", _busy);
            builder.AddComponentParameter(17, "title", L["Common.Actions"]);
            builder.AddComponentParameter(18, "aria-label", L["Common.Actions"]);
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(dropDown =>
            {
                dropDown.OpenComponent<DropDownButtonEvents>(20);
                dropDown.AddComponentParameter(21, "ItemSelected", EventCallback.Factory.Create<Syncfusion.Blazor.SplitButtons.MenuEventArgs>(this, SelectedAsync));
                dropDown.CloseComponent();

                dropDown.OpenComponent<DropDownMenuItems>(23);
                dropDown.AddComponentParameter(24, "ChildContent", (RenderFragment)(items =>
                {
                    for (int index = 0; index < menu.Count; index++)
                    {
                        ListAction<TRow> item = menu[index];

                        // a new group starts after a separator
                        if (index > 0 && menu[index - 1].Group != item.Group)
                        {
                            items.OpenComponent<DropDownMenuItem>(25);
                            items.AddComponentParameter(26, "Separator", true);
                            items.CloseComponent();
                        }

                        items.OpenComponent<DropDownMenuItem>(27);
                        // The Id carries the action's key, and SelectedAsync uses it to find the
                        // action again.
                        items.AddComponentParameter(28, "Id", item.Key);
                        items.AddComponentParameter(29, "Text", L[item.LabelKey].Value);
                        items.AddComponentParameter(30, "IconCss", item.Icon);
                        items.AddComponentParameter(31, "HtmlAttributes", new Dictionary<string, object>
                        {
                            ["class"] = "app-action-" + item.Color.ToString().ToLowerInvariant()
                        });
                        items.CloseComponent();
                    }
                }));
                dropDown.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Copied into a local so that the dialog's header, text and Yes callback keep the action
        // they were rendered for, even after _confirming is cleared later.
        ListAction<TRow> pending = _confirming;

        if (pending is not null)
        {
            builder.OpenComponent<SfDialog>(32);
            builder.AddComponentParameter(33, "Visible", true);
            builder.AddComponentParameter(34, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
            {
                // Closing through the close icon reports false. Clearing _confirming then removes
                // the dialog on the next render.
                if (!visible)
                {
                    _confirming = null;
                }
            }));
            builder.AddComponentParameter(35, "IsModal", true);
            builder.AddComponentParameter(36, "Width", "420px");
            builder.AddComponentParameter(37, "ShowCloseIcon", true);
            builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(dialog =>
            {
                dialog.OpenComponent<DialogTemplates>(39);
                dialog.AddComponentParameter(40, "Header", (RenderFragment)(header => header.AddContent(41, L[pending.LabelKey])));
                dialog.AddComponentParameter(42, "Content", (RenderFragment)(content =>
                {
                    content.OpenElement(43, "p");
                    content.AddContent(44, L[pending.ConfirmKey]);
                    content.CloseElement();
                }));
                dialog.AddComponentParameter(45, "FooterTemplate", (RenderFragment)(footer =>
                {
                    footer.OpenComponent<SfButton>(46);
                    // The Yes button takes the action's color but is neither small nor icon-only.
                    footer.AddComponentParameter(47, "CssClass", ButtonCss(pending, false, false));
                    footer.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(pending)));
                    footer.AddComponentParameter(49, "ChildContent", (RenderFragment)(yes => yes.AddContent(50, L["Common.Yes"])));
                    footer.CloseComponent();

                    footer.OpenComponent<SfButton>(52);
                    footer.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirming = null; }));
                    footer.AddComponentParameter(54, "ChildContent", (RenderFragment)(no => no.AddContent(55, L["Common.No"])));
                    footer.CloseComponent();
                }));
                dialog.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Keys with no matching action are dropped, because FirstOrDefault gives null and OfType
    /// filters it out. Actions whose AppliesTo is false for Row are hidden. The order follows the
    /// keys.
    /// </summary>
    private IEnumerable<ListAction<TRow>> Applying(IReadOnlyList<string> keys) => keys
        .Select(k => Actions.FirstOrDefault(a => a.Key == k))
        .OfType<ListAction<TRow>>()
        .Where(a => a.AppliesTo(Row));

    private static string ButtonCss(ListAction<TRow> action, bool iconOnly, bool small = true)
    {
        // A color not listed here adds no class. For example, Danger with iconOnly false and small
        // true gives "e-small e-danger app-row-action".
        string color = action.Color switch {
            ActionColor.Primary => "e-primary",
            ActionColor.Success => "e-success",
            ActionColor.Warning => "e-warning",
            ActionColor.Danger => "e-danger",
            ActionColor.Info => "e-info",
            _ => ""
        };

        // row action buttons: small (the table is dense).
        return $"{(small ? "e-small" : "")} {color} {(iconOnly ? "e-icon-btn app-row-action-icon" : "app-row-action")}".Trim();
    }

    private Task SelectedAsync(Syncfusion.Blazor.SplitButtons.MenuEventArgs args)
    {
        // Searches all of Actions, not only the menu entries. An id that matches no action is
        // ignored.
        ListAction<TRow> action = Actions.FirstOrDefault(a => a.Key == args.Item.Id);

        return action is null ? Task.CompletedTask : StartAsync(action);
    }

    private Task StartAsync(ListAction<TRow> action)
    {
        // With a confirm key, nothing runs here; the action runs only when the dialog's Yes calls
        // RunAsync.
        if (action.ConfirmKey is not null)
        {
            _confirming = action;

            return Task.CompletedTask;
        }

        return RunAsync(action);
    }

    private async Task RunAsync(ListAction<TRow> action)
    {
        // Cleared first so the dialog closes whether or not this run goes ahead.
        _confirming = null;

        // A second click, or the Yes of a dialog, that arrives while another action is running is
        // dropped rather than queued.
        if (_busy)
        {
            return;
        }

        _busy = true;

        try
        {
            // A handler owned by another component (the action's receiver, else the handler's
            // target) is invoked through that owner, so the owner re-renders afterwards.
            if ((action.Receiver ?? action.Run.Target) is IHandleEvent receiver
                && !ReferenceEquals(receiver, this))
            {
                // When no other IHandleEvent owns the handler, the else branch awaits it directly,
                // and only this component's own callback triggers a re-render.
                await EventCallback.Factory.Create(receiver, () => action.Run(Row)).InvokeAsync();
            }
            else
            {
                await action.Run(Row);
            }
        }
        finally
        {
            // Runs even when the handler throws, so the buttons come back enabled; the exception
            // still passes on to the caller.
            _busy = false;
        }
    }
}
