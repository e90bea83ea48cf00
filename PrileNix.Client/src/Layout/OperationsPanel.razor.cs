/*
 * Renders a top-bar toggle button whose icon spins and whose badge counts running operations, plus
 * a dropdown listing every item in OperationsService.Items. Each entry in the dropdown shows a
 * state icon, a localized title and a time. Running entries add a step line and progress. Finished
 * entries add their result text, an optional open link and a dismiss button. The only local state
 * is whether the dropdown is open. Everything else is read from the service on each render, which
 * is triggered by its Changed event. Initialization subscribes first and then awaits
 * OperationsService.EnsureStartedAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using PrileNix.Client.Services;
using PrileNix.Contracts.Operations;

namespace PrileNix.Client.Layout;

/// <summary>
/// The top-bar operations panel — list, progress, results and errors of background work. Not start-dependent, so follow-up lines show up as well.
/// </summary>
public class OperationsPanel : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private OperationsService Operations { get; set; } = null!;

    /// <summary>
    /// True while the dropdown list is shown. The toggle button flips it, and both the header close
    /// button and Open clear it.
    /// </summary>
    bool _open;

    /// <summary>
    /// Recomputed by scanning Items on every access. A render reads it up to three times: for the
    /// icon, the badge condition and the badge number.
    /// </summary>
    int Running => Operations.Items.Count(o => o.State == OperationState.Running);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-operations");

        builder.OpenComponent<SfButton>(2);
        builder.AddComponentParameter(3, "CssClass", "e-flat");
        // The button icon spins while any operation is running and falls back to a clock icon
        // otherwise.
        builder.AddComponentParameter(4, "IconCss", Running > 0 ? "e-icons e-refresh app-spin" : "e-icons e-clock");
        builder.AddComponentParameter(5, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddComponentParameter(6, "title", (string)L["Operations.Title"]);
        // Mirrors _open as the literal strings "true" or "false" for assistive technology.
        builder.AddComponentParameter(7, "aria-expanded", _open ? "true" : "false");
        // The badge is rendered inside the button only when something is running, e.g. two running
        // operations give a badge reading 2.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            if (Running > 0)
            {
                content.OpenElement(9, "span");
                content.AddAttribute(10, "class", "app-badge");
                content.AddContent(11, Running);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();

        if (_open)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "app-operations-list");
            builder.AddAttribute(14, "role", "dialog");
            builder.AddAttribute(15, "aria-label", (string)L["Operations.Title"]);

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "app-operations-header");
            builder.OpenElement(18, "strong");
            builder.AddContent(19, (string)L["Operations.Title"]);
            builder.CloseElement();
            builder.AddMarkupContent(20, " ");
            builder.OpenComponent<SfButton>(21);
            builder.AddComponentParameter(22, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(23, "IconCss", "e-icons e-close");
            builder.AddComponentParameter(24, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            builder.AddComponentParameter(25, "title", (string)L["Common.Close"]);
            builder.CloseComponent();
            builder.CloseElement();

            // An empty list shows this message; the loop below then renders nothing.
            if (Operations.Items.Count == 0)
            {
                builder.OpenElement(26, "p");
                builder.AddAttribute(27, "class", "app-message");
                builder.AddContent(28, (string)L["Operations.Empty"]);
                builder.CloseElement();
            }

            foreach (var operation in Operations.Items)
            {
                builder.OpenElement(29, "div");
                // The state name is lowercased into a CSS modifier, e.g. OperationState.Running
                // yields app-operation-running.
                builder.AddAttribute(30, "class", "app-operation app-operation-" + operation.State.ToString().ToLowerInvariant());

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "app-operation-title");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", Icon(operation));
                builder.AddAttribute(35, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(36, " ");
                builder.OpenElement(37, "span");
                builder.AddContent(38, (string)L[operation.TitleKey, OperationsService.Args(operation.TitleArgs)]);
                builder.CloseElement();
                builder.AddMarkupContent(39, " ");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "app-message");
                // When FinishedAt is null, the current time is shown instead. It is taken at
                // render time and moves only when the panel re-renders.
                builder.AddContent(42, (operation.FinishedAt ?? DateTimeOffset.UtcNow).ToLocalTime().ToString("t"));
                builder.CloseElement();

                // Only operations that are no longer running get a dismiss button.
                if (operation.State != OperationState.Running)
                {
                    builder.OpenComponent<SfButton>(43);
                    builder.AddComponentParameter(44, "CssClass", "e-small e-flat");
                    builder.AddComponentParameter(45, "IconCss", "e-icons e-close");
                    builder.AddComponentParameter(46, "title", (string)L["Operations.Dismiss"]);
                    builder.AddComponentParameter(47, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Operations.DismissAsync(operation.Id)));
                    builder.CloseComponent();
                }

                builder.CloseElement();

                if (operation.State == OperationState.Running)
                {
                    if (operation.StepKey is { } step)
                    {
                        builder.OpenElement(48, "div");
                        builder.AddAttribute(49, "class", "app-message");
                        builder.AddContent(50, (string)L[step, OperationsService.Args(operation.StepArgs)]);
                        // The done count is appended to the step text. If Total is known it goes
                        // through Operations.Progress, e.g. done 3 and total 10 are passed as the
                        // two format arguments; otherwise only "3" is shown.
                        if (operation.Done is int done)
                        {
                            builder.AddMarkupContent(51, " – ");
                            builder.AddContent(52, operation.Total is int total
                                ? (string)L["Operations.Progress", done, total]
                                : done.ToString());
                        }

                        builder.CloseElement();
                    }

                    // The progress bar needs both counts, and a Total of zero or less is skipped
                    // so the element never gets max 0.
                    if (operation is { Done: int value, Total: int max } && max > 0)
                    {
                        builder.OpenElement(53, "progress");
                        builder.AddAttribute(54, "max", max);
                        builder.AddAttribute(55, "value", value);
                        builder.CloseElement();
                    }
                }
                else if (operation.ResultKey is { } result)
                {
                    builder.OpenElement(56, "div");
                    builder.AddContent(57, (string)L[result, OperationsService.Args(operation.ResultArgs)]);
                    if (operation.Link is { } link)
                    {
                        builder.OpenComponent<SfButton>(58);
                        builder.AddComponentParameter(59, "CssClass", "e-small e-link");
                        builder.AddComponentParameter(60, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(link)));
                        builder.AddAttribute(61, "ChildContent",
                            (RenderFragment)(content => content.AddContent(62, (string)L["Operations.Open"])));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing before awaiting EnsureStartedAsync means changes raised during start-up already
    /// trigger a re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Operations.Changed += OnChanged;
        await Operations.EnsureStartedAsync();
    }

    /// <summary>
    /// Done gets a check. Every state other than Running and Done falls to the warning icon.
    /// </summary>
    static string Icon(OperationDto operation) => operation.State switch
    {
        OperationState.Running => "e-icons e-refresh app-spin",
        OperationState.Done => "e-icons e-check app-success",
        _ => "e-icons e-warning app-danger",
    };

    void Open(string link)
    {
        // The dropdown is closed before navigating because the panel stays in the layout across
        // pages.
        _open = false;
        Navigation.NavigateTo(link);
    }

    /// <summary>
    /// The event may come from outside the renderer's context, so InvokeAsync moves StateHasChanged
    /// back onto it.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the service from calling into a disposed component.
    /// </summary>
    public void Dispose() => Operations.Changed -= OnChanged;
}
