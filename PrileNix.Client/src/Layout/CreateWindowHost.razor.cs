/*
 * Opens a create window of whatever component type CreateWindowService requests and shows a
 * dismissible "saved" banner after a record is created. A Requested event replaces the window type
 * and parameters and bumps a generation counter. The next render builds a fresh DynamicComponent
 * keyed by that counter, and OnAfterRenderAsync then calls OpenAsync on it. When the window
 * reports a record, the host notifies the service and then, depending on the AfterCreate mode,
 * navigates to the record, shows the banner, or also reopens the window for another entry. Any
 * navigation clears the window and the banner.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PrileNix.Client.Services;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

public class CreateWindowHost : ComponentBase, IDisposable
{
    /// <summary>
    /// How long, in seconds, the saved banner stays before HideAsync removes it.
    /// </summary>
    private const int MessageSeconds = 20;
    /// <summary>
    /// Pause in milliseconds before the window is reopened in AfterCreate.Next mode.
    /// </summary>
    private const int NextDelay = 600;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private CreateWindowService Windows { get; set; } = null!;

    /// <summary>
    /// Parameters handed to the DynamicComponent; each request replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, object> _parameters = [];
    private DynamicComponent? _window;
    private Type? _type;
    private AfterCreate _after;
    /// <summary>
    /// Keys the DynamicComponent and marks which request is current; OnRequested and
    /// OnLocationChanged bump it, and NextAsync compares against it to drop stale reopen calls.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True from a request until OpenAsync has been called once, so later renders do not reopen the
    /// window.
    /// </summary>
    private bool _opening;
    private CreatedRecord? _created;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_type is { } type)
        {
            builder.OpenComponent<DynamicComponent>(0);
            builder.AddComponentParameter(1, "Type", type);
            builder.AddComponentParameter(2, "Parameters", _parameters);
            // A new key on each request makes Blazor discard the previous window instance and
            // create a fresh one, even when the type is unchanged.
            builder.SetKey(_generation);
            builder.AddComponentReferenceCapture(3, value => _window = (DynamicComponent)value);
            builder.CloseComponent();
        }

        if (_created is { } created)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "app-created");
            builder.AddAttribute(6, "role", "status");
            builder.AddMarkupContent(7, "<span class=\"e-icons e-check\" aria-hidden=\"true\"></span>\n        ");
            builder.OpenElement(8, "span");
            builder.AddContent(9, string.IsNullOrWhiteSpace(created.Number)
                ? L["CreateWindow.Saved"].Value
                : L["CreateWindow.SavedNumber", created.Number].Value);
            builder.CloseElement();
            if (created.Url is { } url)
            {
                builder.OpenElement(10, "a");
                builder.AddAttribute(11, "href", url);
                // A null value leaves the attribute out, so the link opens in a new tab only in
                // Next mode.
                builder.AddAttribute(12, "target", _after == AfterCreate.Next ? "_blank" : null);
                builder.AddContent(13, L["CreateWindow.Open"].Value);
                builder.CloseElement();
            }

            builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(14);
            builder.AddComponentParameter(15, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(16, "IconCss", "e-icons e-close");
            builder.AddComponentParameter(17, "title", L["Common.Close"]);
            // Clearing the record removes the banner; the EventCallback re-renders this host
            // afterwards.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _created = null; }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        Windows.Requested += OnRequested;
        Navigation.LocationChanged += OnLocationChanged;
    }

    private void OnRequested(Type type, string action, AfterCreate after)
    {
        // Runs on the renderer's dispatcher, so the state changes and StateHasChanged happen in
        // the component's synchronization context.
        InvokeAsync(() =>
        {
            _type = type;
            _after = after;
            _generation++;
            _opening = true;
            _created = null;
            _parameters = new()
            {
                ["Action"] = action,
                ["OnCreated"] = EventCallback.Factory.Create<CreatedRecord>(this, OnCreatedAsync)
            };
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_opening)
        {
            return;
        }

        // The reference capture may not have run yet, or the instance may not be a
        // CreateWindowBase. In that case _opening stays true and a later render tries again. The
        // flag is cleared before the await so a render during OpenAsync cannot open the window
        // twice.
        if (_window?.Instance is CreateWindowBase window)
        {
            _opening = false;
            await window.OpenAsync();
        }
    }

    private void OnCreatedAsync(CreatedRecord record)
    {
        Windows.NotifyCreated(record);
        // Open mode navigates only when the record has a URL; without one it falls through to the
        // banner like the other modes.
        if (_after == AfterCreate.Open && record.Url is { } url)
        {
            Navigation.NavigateTo(url);
            return;
        }

        _created = record;
        // Started without awaiting; the banner hides itself after MessageSeconds.
        _ = HideAsync(record);
        if (_after == AfterCreate.Next)
        {
            // Passes the current generation so a new request or a navigation within NextDelay
            // cancels this reopen.
            _ = NextAsync(_generation);
        }
    }

    private async Task NextAsync(int generation)
    {
        await Task.Delay(NextDelay);
        if (generation == _generation && _window?.Instance is CreateWindowBase window)
        {
            await InvokeAsync(window.OpenAsync);
        }
    }

    private async Task HideAsync(CreatedRecord record)
    {
        await Task.Delay(TimeSpan.FromSeconds(MessageSeconds));
        // Clears the banner only if it still shows this record; a newer record's banner, or one
        // already closed, is left alone.
        if (ReferenceEquals(_created, record))
        {
            _created = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        InvokeAsync(() =>
        {
            _type = null;
            _window = null;
            _created = null;
            // Bumping the generation also voids any pending NextAsync.
            _generation++;
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        // Unsubscribes so the service and the navigation manager stop calling into the disposed
        // component.
        Windows.Requested -= OnRequested;
        Navigation.LocationChanged -= OnLocationChanged;
    }
}
