/*
 * Wraps an edit page's content in a uniquely identified div, shows a toggled shortcut help banner,
 * and guards navigation while the host reports unsaved changes. After the first render it hands a
 * .NET reference to a script helper, which can call ShowHelp, and starts a one-second loop that
 * polls HasChanges on the renderer's dispatcher. The loop re-renders only when the dirty state
 * flips, which updates the NavigationLock's external-navigation prompt. Internal navigation
 * instead checks HasChanges at that moment and asks through the browser's confirm. DisposeAsync
 * stops the loop and releases the script reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PrileNix.Contracts.Client.Forms;

/// <summary>Edit-page frame: dialog shell with shortcut help plus unsaved-changes navigation guard.</summary>
public class EditPageFrame : PluginComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Host can dirty-check its form; drives the navigation guard. Null = no guard.</summary>
    [Parameter] public Func<bool>? HasChanges { get; set; }

    /// <summary>
    /// "app-page-" plus the first 10 hex characters of a new GUID, so the script helper can find
    /// this instance's div.
    /// </summary>
    private readonly string _id = "app-page-" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// The last polled dirty state; it drives ConfirmExternalNavigation, so it can trail the form
    /// by up to about a second.
    /// </summary>
    private bool _unsaved;
    private bool _help;
    private DotNetObjectReference<EditPageFrame>? _self;
    private CancellationTokenSource? _watch;

    [JSInvokable]
    public void ShowHelp()
    {
        _help = !_help;
        // A call from script does not re-render the component by itself, so the toggle needs an
        // explicit StateHasChanged.
        StateHasChanged();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _id);
        __builder.AddAttribute(2, "class", "app-edit-page");

        if (_help)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "app-dialog-help app-message");
            __builder.AddContent(5, L["Dialog.Shortcuts"].Value);
            __builder.AddMarkupContent(6, "\n            ");
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "type", "button");
            __builder.AddAttribute(9, "class", "app-dialog-tool");
            // Going through an EventCallback re-renders the component after the flag is cleared.
            __builder.AddAttribute(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _help = false));
            __builder.AddMarkupContent(11, "×");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.AddContent(12, ChildContent);
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n");

        __builder.OpenComponent<NavigationLock>(14);
        __builder.AddComponentParameter(15, "ConfirmExternalNavigation", _unsaved);
        __builder.AddComponentParameter(16, "OnBeforeInternalNavigation", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Routing.LocationChangingContext>(this, OnBeforeInternalNavigationAsync));
        __builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;
        _self = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("prilenix.dialogs.attach", _id, _self);
        }
        catch (JSException) { }
        _watch = new CancellationTokenSource();
        var token = _watch.Token;
        // The loop is started and not awaited; cancelling _watch makes WaitForNextTickAsync throw,
        // which ends it.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(token))
                await InvokeAsync(() =>
                {
                    // With no HasChanges delegate the page always counts as clean, so neither
                    // guard ever prompts.
                    var dirty = HasChanges?.Invoke() ?? false;
                    if (dirty != _unsaved)
                    {
                        _unsaved = dirty;
                        StateHasChanged();
                    }
                });
        }, token);
    }

    /// <summary>Host persisted its model while still on the page: clears the unsaved flag.</summary>
    public void MarkSaved() => _unsaved = false;

    private async Task OnBeforeInternalNavigationAsync(LocationChangingContext context)
    {
        // HasChanges is read live here rather than through _unsaved, so this guard reacts at once;
        // a cancelled confirm returns false and blocks the navigation.
        if ((HasChanges?.Invoke() ?? false)
            && !await JS.InvokeAsync<bool>("confirm", L["Dialog.Unsaved"].Value))
            context.PreventNavigation();
    }

    public ValueTask DisposeAsync()
    {
        _watch?.Cancel();
        _self?.Dispose();
        // Calls the inherited Dispose after the loop and the reference are released.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
