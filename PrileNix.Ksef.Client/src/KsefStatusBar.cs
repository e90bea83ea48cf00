/*
 * Shows a KSeF status summary. On initialisation the component loads a KsefStatusDto from
 * api/ksef/status into _status, and BuildRenderTree renders it as four kinds of rows: availability
 * with check time and a refresh button, environment with configuration and lighthouse notes, queue
 * counts, and one line per status message. The refresh button posts to api/ksef/status/refresh and
 * replaces _status with the response, while _busy feeds the button's Disabled parameter. Nothing
 * is rendered until _status is set, and Css picks the badge class for the availability label.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client;

/// <summary>
/// Widget paska podsumowania: stan KSeF (latarnia), liczba faktur do wysłania
/// i odrzuconych, ostatnie komunikaty.
/// </summary>
public class KsefStatusBar : PluginComponentBase
{
    /// <summary>
    /// Null until a load or refresh assigns it, and while null the component renders nothing. Each
    /// refresh replaces the whole object with the server's response.
    /// </summary>
    private KsefStatusDto? _status;
    /// <summary>
    /// True only while RefreshAsync is running. It is passed to the refresh button's Disabled
    /// parameter.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var value = _status;
        // If the initial GetAsync has not finished or threw before assigning, _status is still
        // null and this whole block is skipped.
        if (value != null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "app-summary");
            __builder.OpenElement(2, "div");
            __builder.AddMarkupContent(3, "<span class=\"app-label\">KSeF</span>");
            __builder.OpenElement(4, "span");
            // The badge class comes from Css. For example, Maintenance gives "app-badge
            // app-badge-warning" and Unknown gives plain "app-badge".
            __builder.AddAttribute(5, "class", Css(value.Availability));
            __builder.AddContent(6, base.L.Enum(value.Availability));
            __builder.CloseElement();
            global::System.DateTimeOffset? local = value.CheckedAt;
            DateTimeOffset d;
            // CheckedAt is optional, and when it has no value the time span is omitted. Otherwise
            // it is converted to local time and formatted with the current culture's short time
            // pattern "t".
            if (local.HasValue)
            {
                d = local.GetValueOrDefault();
                __builder.OpenElement(7, "span");
                __builder.AddAttribute(8, "class", "app-message");
                __builder.AddContent(9, d.ToLocalTime().ToString("t"));
                __builder.CloseElement();
            }
            // The callback is created with this component as receiver, so RefreshAsync runs as an
            // event handler of this component.
            global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs> callback = global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshAsync);
            __builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(10);
            __builder.AddComponentParameter(11, "CssClass", "e-small e-flat");
            __builder.AddComponentParameter(12, "IconCss", "e-icons e-refresh");
            __builder.AddComponentParameter(13, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(_busy));
            __builder.AddComponentParameter(14, "OnClick", callback);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n        ");
            __builder.OpenElement(16, "div");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "app-label");
            __builder.AddContent(19, base.L["Ksef.Environment"]);
            __builder.CloseElement();
            __builder.AddContent(20, value.Environment);
            // The warning badge sits right after the environment name and appears only when
            // Configured is false.
            if (!value.Configured)
            {
                __builder.OpenElement(21, "span");
                __builder.AddAttribute(22, "class", "app-badge app-badge-warning");
                __builder.AddContent(23, base.L["Ksef.NotConfigured"]);
                __builder.CloseElement();
            }
            // The override note takes precedence. The "ignored" note appears only when the
            // lighthouse does not pause sending and availability is neither Available nor
            // Unknown.
            if (value.LighthouseOverridden)
            {
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "app-message");
                __builder.AddContent(26, base.L["Ksef.LighthouseOverridden"]);
                __builder.CloseElement();
            }
            else if (!value.LighthousePausesSending && value.Availability != KsefAvailability.Available && value.Availability != KsefAvailability.Unknown)
            {
                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "app-message");
                __builder.AddContent(29, base.L["Ksef.LighthouseIgnored"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n        ");
            __builder.OpenElement(31, "div");
            __builder.OpenElement(32, "span");
            __builder.AddAttribute(33, "class", "app-label");
            __builder.AddContent(34, base.L["Ksef.Queue"]);
            __builder.CloseElement();
            // The three counts are written as raw numbers: pending, rejected and new purchases,
            // separated by middle dots.
            __builder.AddContent(35, value.Pending);
            __builder.AddMarkupContent(36, " · ");
            __builder.AddContent(37, base.L["Ksef.RejectedCount"]);
            __builder.AddContent(38, " ");
            __builder.AddContent(39, value.Rejected);
            __builder.AddMarkupContent(40, " · ");
            __builder.AddContent(41, base.L["Ksef.NewPurchases"]);
            __builder.AddContent(42, " ");
            __builder.AddContent(43, value.NewPurchases);
            __builder.CloseElement();
            // Each message becomes its own error-styled line of title and text. An empty list adds
            // no lines.
            foreach (KsefStatusMessageDto current in value.Messages)
            {
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "app-error");
                __builder.AddContent(46, current.Title);
                __builder.AddContent(47, " ");
                __builder.AddContent(48, current.Text);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    protected override Task OnInitializedAsync()
    {
        // The load runs inside the base class's TryAsync. _status is assigned only if GetAsync
        // returns a result.
        return TryAsync(async delegate
        {
            _status = await Api.GetAsync<KsefStatusDto>("api/ksef/status");
        });
    }

    private async Task RefreshAsync()
    {
        // The flag is set before the request and cleared in finally, so it returns to false even
        // when RunAsync throws.
        _busy = true;
        try
        {
            // The refresh work is handed to RunAsync together with the key "Ksef.Busy.Status".
            // _status changes only after PostAsync returns.
            await RunAsync(async () =>
            {
                _status = await Api.PostAsync<KsefStatusDto>("api/ksef/status/refresh");
            }, "Ksef.Busy.Status");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Values not listed here, including Unknown, get the plain badge with no colour modifier.
    /// </summary>
    public static string Css(KsefAvailability availability)
    {
        // Failure and TotalFailure share the danger style.
        return availability switch
        {
            KsefAvailability.Available => "app-badge app-badge-success", 
            KsefAvailability.Maintenance => "app-badge app-badge-warning", 
            KsefAvailability.Failure => "app-badge app-badge-danger", 
            KsefAvailability.TotalFailure => "app-badge app-badge-danger", 
            _ => "app-badge", 
        };
    }
}
