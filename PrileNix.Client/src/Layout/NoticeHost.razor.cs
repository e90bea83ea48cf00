/*
 * Shows the user notices held by OperationsService as a polite live region at the bottom of the
 * layout, and re-renders whenever the service raises NoticesChanged. Each notice shows its
 * localized title and optional text, the local time it was raised and a close button. It can also
 * show an open button that dismisses the notice and then navigates to its link, and a close-all
 * button when more than one notice is listed. The component only reads the list; every removal
 * goes through OperationsService.DismissNotice, which then raises the event that redraws this
 * host. It subscribes in OnInitialized and unsubscribes in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using PrileNix.Client.Services;

namespace PrileNix.Client.Layout;

/// <summary>
/// Notices at the bottom of the screen; the host lives in the layout so a follow-up surfaces on whatever page is showing when it completes.
/// </summary>
public class NoticeHost : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private OperationsService Operations { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no notices nothing is emitted at all, so the region and its aria-live attribute
        // exist only while there is something to announce.
        if (Operations.Notices.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-notice-host");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddAttribute(4, "aria-label", (string)L["Notices.Title"]);

        // Sequence numbers repeat for every notice in the loop and no key is set, so Blazor
        // matches notices to existing elements by position when the list changes.
        foreach (var notice in Operations.Notices)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "app-notice");
            builder.AddAttribute(7, "role", "alert");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "app-notice-header");
            builder.AddMarkupContent(10, "<span class=\"e-icons e-notification\" aria-hidden=\"true\"></span> ");
            builder.OpenElement(11, "strong");
            // The title arguments pass through OperationsService.Args and are then handed to the
            // localizer as format arguments for TitleKey.
            builder.AddContent(12, (string)L[notice.TitleKey, OperationsService.Args(notice.TitleArgs)]);
            builder.CloseElement();
            builder.AddMarkupContent(13, " ");
            builder.OpenComponent<SfButton>(14);
            builder.AddComponentParameter(15, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(16, "IconCss", "e-icons e-close");
            builder.AddComponentParameter(17, "title", (string)L["Common.Close"]);
            builder.AddComponentParameter(18, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Operations.DismissNotice(notice.Id)));
            builder.CloseComponent();
            builder.CloseElement();

            // The body line is rendered only when TextKey is not null; a notice can be title-only.
            if (notice.TextKey is { } text)
            {
                builder.OpenElement(19, "div");
                builder.AddContent(20, (string)L[text, OperationsService.Args(notice.TextArgs)]);
                builder.CloseElement();
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "app-notice-actions");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "app-message");
            // At is converted to local time and formatted with the short-time pattern "t", e.g.
            // 14:05 in a 24-hour culture.
            builder.AddContent(25, notice.At.ToLocalTime().ToString("t"));
            builder.CloseElement();

            if (notice.Link is { } link)
            {
                builder.OpenComponent<SfButton>(26);
                builder.AddComponentParameter(27, "CssClass", "e-small e-primary");
                builder.AddComponentParameter(28, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(notice, link)));
                builder.AddAttribute(29, "ChildContent",
                    (RenderFragment)(content => content.AddContent(30, (string)L["Notices.Open"])));
                builder.CloseComponent();
            }

            // With two or more notices, every notice's action row carries its own close-all
            // button; a single notice only has its close icon.
            if (Operations.Notices.Count > 1)
            {
                builder.OpenComponent<SfButton>(31);
                builder.AddComponentParameter(32, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(33, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, CloseAll));
                builder.AddAttribute(34, "ChildContent",
                    (RenderFragment)(content => content.AddContent(35, (string)L["Notices.CloseAll"])));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The subscription stays active until Dispose removes it.
    /// </summary>
    protected override void OnInitialized() => Operations.NoticesChanged += OnChanged;

    void Open(PrileNix.Contracts.Operations.UserNoticeDto notice, string link)
    {
        // The notice is dismissed before navigating because this host stays in the layout, so it
        // would otherwise still be showing on the destination page.
        Operations.DismissNotice(notice.Id);
        Navigation.NavigateTo(link);
    }

    /// <summary>
    /// Closes everything; the list shrinks as they go, hence the snapshot.
    /// </summary>
    void CloseAll()
    {
        foreach (var notice in System.Linq.Enumerable.ToList(Operations.Notices))
        {
            Operations.DismissNotice(notice.Id);
        }
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context, so InvokeAsync moves
    /// StateHasChanged back onto it.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the service from keeping a disposed component alive and calling
    /// StateHasChanged on it.
    /// </summary>
    public void Dispose() => Operations.NoticesChanged -= OnChanged;
}
