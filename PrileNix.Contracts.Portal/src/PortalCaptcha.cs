/*
 * Blazor component that asks the server for captcha settings when it initializes. It then renders
 * either a development checkbox or an empty div, which script code fills in after the first
 * render. The fetched _widget drives every member: while it is null nothing is shown and
 * TokenAsync returns an empty string. A containing form calls TokenAsync to read the answer and
 * ResetAsync to clear it.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Api;

namespace PrileNix.Contracts.Portal;

public class PortalCaptcha : ComponentBase
{
    private CaptchaWidget? _widget;
    private bool _checked;
    /// <summary>
    /// Keeps the script render call to a single run, since OnAfterRenderAsync fires after every
    /// render.
    /// </summary>
    private bool _rendered;
    /// <summary>
    /// A random eight-character suffix keeps element ids distinct when several captchas share a
    /// page; every script call finds its widget by this id.
    /// </summary>
    private readonly string _id = "captcha-" + Guid.NewGuid().ToString("N")[..8];

    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private IStringLocalizer L { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_widget?.Provider == "development")
        {
            __builder.OpenElement(0, "label");
            __builder.AddAttribute(1, "class", "portal-check");
            __builder.OpenElement(2, "input");
            __builder.AddAttribute(3, "type", "checkbox");
            __builder.AddAttribute(4, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_checked));
            __builder.AddAttribute(5, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _checked = __value, _checked));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddContent(6, " ");
            __builder.AddContent(7, L["Portal.Captcha.Development"]);
            __builder.CloseElement();
        }
        else if (_widget is not null)
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "id", _id);
            __builder.AddAttribute(10, "class", "portal-captcha");
            __builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var response = await Http.GetAsync("api/client/captcha");
            // Any status other than 200 leaves _widget null, so nothing is rendered. Only
            // HttpRequestException is caught here.
            _widget = response.StatusCode == HttpStatusCode.OK
                ? await response.Content.ReadFromJsonAsync<CaptchaWidget>(ApiJson.Options)
                : null;
        }
        catch (HttpRequestException)
        {
            _widget = null;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs after render because the div with _id must already exist. It needs both
        // SiteKey and ScriptUrl; without either, the div stays empty.
        if (!_rendered && _widget is { Provider: var provider } && provider != "development" &&
            _widget.SiteKey is { } siteKey && _widget.ScriptUrl is { } scriptUrl)
        {
            _rendered = true;
            await Js.InvokeVoidAsync("tfcPortal.captcha.render", _id, siteKey, scriptUrl);
        }
    }

    /// <summary>
    /// Captcha yanıt anahtarını verir; captcha yüklenemediyse boş döner.
    /// </summary>
    public async Task<string> TokenAsync()
    {
        if (_widget?.Provider == "development")
            return _checked ? "development-ok" : "";
        // For other providers, the answer is read from the rendered widget by its id.
        return _widget is null ? "" : await Js.InvokeAsync<string>("tfcPortal.captcha.token", _id);
    }

    public async Task ResetAsync()
    {
        _checked = false;
        // Re-renders so the development checkbox shows as unchecked; the script reset follows only
        // for non-development providers.
        StateHasChanged();
        if (_widget is not null && _widget.Provider != "development")
            await Js.InvokeVoidAsync("tfcPortal.captcha.reset", _id);
    }

    private sealed record CaptchaWidget(string Provider, string? SiteKey, string? ScriptUrl);
}
