/*
 * Hosts arbitrary child content in a modal Syncfusion dialog that remembers its size and position
 * per viewport size class, can be maximized, and asks before discarding unsaved edits. When the
 * parent sets Visible, OnParametersSetAsync reads the viewport, loads stored window state, and
 * Apply turns it into the pixel strings that BuildRenderTree passes to SfDialog. Drag, resize,
 * maximize and reset write that state back through IUiState. While open, a navigation guard and a
 * one-second polling loop consult HasChanges. Close requests, navigation and Esc all route through
 * the shared _confirm/_discard/_pendingUrl flags that drive the inline confirmation bar.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;

namespace PrileNix.Contracts.Client.Forms
{
    public class AppDialog : PluginComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Pixel gap kept between a maximized or clamped window and the viewport edges.
        /// </summary>
        private const int Margin = 8;
        private const int MinWidth = 320;
        private const int MinHeight = 200;

        /// <summary>
        /// DOM id of the dialog: the prefix plus the first 10 hex digits of a new Guid. It is
        /// passed to every JavaScript call that targets this dialog's element.
        /// </summary>
        private readonly string _id = "app-dlg-" + Guid.NewGuid().ToString("N")[..10];
        private SfDialog? _dialog;
        private string? _width = "";
        private string? _height = "auto";
        private string? _x = "center";
        private string? _y = "center";
        /// <summary>
        /// Last visibility this component acted on, compared with Visible to detect open and close
        /// transitions.
        /// </summary>
        private bool _shown;
        private bool _maximized;
        /// <summary>
        /// Viewport size in pixels, used until the first successful JavaScript read replaces it.
        /// </summary>
        private int _vw = 1280;
        private int _vh = 800;
        private string? _sizeClass = "";
        private bool _mobile;
        /// <summary>
        /// Saved normal geometry as fractions of the viewport (X, Y, Width, Height), or null when
        /// nothing is stored or it was reset.
        /// </summary>
        private WindowState? _normal;
        private bool _confirm;
        private bool _help;
        /// <summary>
        /// Set once the user chose to discard; every HasChanges check is skipped while it is true,
        /// until the next open resets it.
        /// </summary>
        private bool _discard;
        /// <summary>
        /// Navigation target held back by OnLocationChanging until the user discards or keeps
        /// editing.
        /// </summary>
        private string? _pendingUrl;
        /// <summary>
        /// Last unsaved flag sent to JavaScript, so only changes are sent.
        /// </summary>
        private bool _lastUnsaved;
        private IDisposable? _navigationGuard;
        private DotNetObjectReference<AppDialog>? _self;
        private CancellationTokenSource? _watch;

        [Parameter, EditorRequired] public string Key { get; set; } = "";

        [Parameter] public bool Visible { get; set; }

        [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

        [Parameter] public string Title { get; set; }

        [Parameter] public RenderFragment? ChildContent { get; set; }

        [Parameter] public string Width { get; set; } = "720px";

        [Parameter] public string? Height { get; set; }

        // Without it the dialog closes without asking.
        [Parameter] public Func<bool>? HasChanges { get; set; }

        [Parameter] public string? PageUrl { get; set; }

        [Parameter] public string? FormKey { get; set; }

        [Inject] private NavigationManager Navigation { get; set; } = null!;

        [Inject] private IUiState State { get; set; } = null!;

        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Dragging, resizing and remembering geometry are all disabled while maximized or on a
        /// mobile viewport.
        /// </summary>
        private bool Movable => !_maximized && !_mobile;

        private static readonly ResizeDirection[] AllHandles = [ResizeDirection.All];

        /// <summary>
        /// Sequence numbers are fixed literals because Blazor's diffing matches render-tree frames
        /// by them, so they must not be computed or reused within one builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SfDialog>(0);
            builder.AddComponentParameter(1, "ID", _id);
            builder.AddComponentParameter(2, "Visible", _shown);
            builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnVisibleChangedAsync));
            builder.AddComponentParameter(4, "IsModal", true);
            builder.AddComponentParameter(5, "ShowCloseIcon", true);
            builder.AddComponentParameter(6, "CloseOnEscape", true);
            builder.AddComponentParameter(7, "Width", _width);
            builder.AddComponentParameter(8, "Height", _height);
            builder.AddComponentParameter(9, "AllowDragging", Movable);
            builder.AddComponentParameter(10, "EnableResize", Movable);
            builder.AddComponentParameter(11, "ResizeHandles", AllHandles);
            // The max and mobile classes are added alongside the base class so styling can follow
            // the current mode.
            builder.AddComponentParameter(12, "CssClass", "app-dialog" + (_maximized ? " app-dialog-max" : "") + (_mobile ? " app-dialog-mobile" : ""));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(dialog =>
            {
                dialog.OpenComponent<DialogPositionData>(14);
                dialog.AddComponentParameter(15, "X", _x);
                dialog.AddComponentParameter(16, "Y", _y);
                dialog.CloseComponent();

                dialog.OpenComponent<DialogEvents>(17);
                dialog.AddComponentParameter(18, "OnClose", EventCallback.Factory.Create<BeforeCloseEventArgs>(this, OnCloseAsync));
                dialog.AddComponentParameter(19, "OnDragStop", EventCallback.Factory.Create<DragStopEventArgs>(this, OnDragStopAsync));
                dialog.AddComponentParameter(20, "OnResizeStop", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnResizeStopAsync));
                dialog.AddComponentParameter(21, "Opened", EventCallback.Factory.Create<OpenEventArgs>(this, OnOpenedAsync));
                dialog.CloseComponent();

                dialog.OpenComponent<DialogTemplates>(22);
                dialog.AddAttribute(23, "Header", (RenderFragment)BuildHeader);
                dialog.AddAttribute(24, "Content", (RenderFragment)BuildContent);
                dialog.CloseComponent();
            }));
            // Captures the SfDialog instance so RefreshAsync can ask it to recompute its position.
            builder.AddComponentReferenceCapture(25, value => _dialog = (SfDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Header buttons depend on parameters: "as page" needs both FormKey and PageUrl, the
        /// new-tab button needs PageUrl, the size buttons are hidden on mobile, and help is always
        /// shown.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder header)
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, "class", "app-dialog-header");

            header.OpenElement(2, "span");
            header.AddAttribute(3, "class", "app-dialog-title");
            header.AddContent(4, Title);
            header.CloseElement();

            header.OpenElement(5, "span");
            header.AddAttribute(6, "class", "app-dialog-tools");

            if (FormKey != null && PageUrl != null)
            {
                header.OpenElement(7, "button");
                header.AddAttribute(8, "type", "button");
                header.AddAttribute(9, "class", "app-dialog-tool");
                header.AddAttribute(10, "title", L["Dialog.OpenAsPage"].Value);
                header.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenAsPageAsync));
                header.AddContent(12, L["Dialog.AsPage"].Value);
                header.CloseElement();
            }

            if (PageUrl != null)
            {
                header.OpenElement(13, "button");
                header.AddAttribute(14, "type", "button");
                header.AddAttribute(15, "class", "app-dialog-tool");
                header.AddAttribute(16, "title", L["Dialog.NewTab"].Value);
                header.AddAttribute(17, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenInNewTabAsync));
                header.AddContent(18, "↗");
                header.CloseElement();
            }

            if (!_mobile)
            {
                header.OpenElement(19, "button");
                header.AddAttribute(20, "type", "button");
                header.AddAttribute(21, "class", "app-dialog-tool");
                header.AddAttribute(22, "title", L["Dialog.DefaultSize"].Value);
                header.AddAttribute(23, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RestoreDefaultAsync));
                header.AddContent(24, "↺");
                header.CloseElement();

                header.OpenElement(25, "button");
                header.AddAttribute(26, "type", "button");
                header.AddAttribute(27, "class", "app-dialog-tool");
                header.AddAttribute(28, "title", (_maximized ? L["Dialog.Restore"] : L["Dialog.Maximize"]).Value);
                header.AddAttribute(29, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleMaximizeAsync));
                header.AddContent(30, _maximized ? "❐" : "□");
                header.CloseElement();
            }

            header.OpenElement(31, "button");
            header.AddAttribute(32, "type", "button");
            header.AddAttribute(33, "class", "app-dialog-tool");
            header.AddAttribute(34, "title", L["Dialog.Help"].Value);
            header.AddAttribute(35, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowHelp));
            header.AddContent(36, "?");
            header.CloseElement();

            header.CloseElement();
            header.CloseElement();
        }

        /// <summary>
        /// The confirmation bar and the help message are rendered independently above ChildContent,
        /// so both can appear at once.
        /// </summary>
        private void BuildContent(RenderTreeBuilder content)
        {
            if (_confirm)
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "app-dialog-confirm");
                content.AddAttribute(2, "role", "alertdialog");

                content.OpenElement(3, "span");
                content.AddContent(4, L["Dialog.Unsaved"].Value);
                content.CloseElement();

                content.OpenComponent<SfButton>(5);
                content.AddComponentParameter(6, "type", "button");
                content.AddComponentParameter(7, "CssClass", "e-danger e-small");
                content.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DiscardAsync));
                content.AddAttribute(9, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Dialog.Discard"].Value)));
                content.CloseComponent();

                content.OpenComponent<SfButton>(10);
                content.AddComponentParameter(11, "type", "button");
                content.AddComponentParameter(12, "CssClass", "e-small");
                content.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, KeepEditing));
                content.AddAttribute(14, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Dialog.KeepEditing"].Value)));
                content.CloseComponent();

                content.CloseElement();
            }

            if (_help)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "app-dialog-help app-message");
                content.AddContent(17, L["Dialog.Shortcuts"].Value);

                content.OpenElement(18, "button");
                content.AddAttribute(19, "type", "button");
                content.AddAttribute(20, "class", "app-dialog-tool");
                // Closes only the help message; the event callback triggers the re-render.
                content.AddAttribute(21, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _help = false; }));
                content.AddContent(22, "×");
                content.CloseElement();

                content.CloseElement();
            }

            content.AddContent(23, ChildContent);
        }

        /// <summary>
        /// Work happens only on transitions: false to true prepares geometry and resets the confirm
        /// flags, true to false stops watching. _shown is synced last so repeated parameter sets
        /// with the same Visible do nothing.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (Visible && !_shown)
            {
                await PrepareAsync();
                _confirm = false;
                _help = false;
                _discard = false;
                _pendingUrl = null;

                // ??= prevents registering a second handler if one is still held.
                _navigationGuard ??= Navigation.RegisterLocationChangingHandler(OnLocationChanging);
                StartWatching();
            }
            else if (!Visible && _shown)
            {
                await StopWatchingAsync();
            }

            _shown = Visible;
        }

        /// <summary>
        /// Public entry for closing from the parent or child content. With unsaved changes it shows
        /// the confirmation bar instead of closing, unless the user already chose to discard.
        /// </summary>
        public async Task RequestCloseAsync()
        {
            if (!_discard && (HasChanges?.Invoke() ?? false))
            {
                _confirm = true;
                StateHasChanged();
                return;
            }

            await CloseAsync();
        }

        // Invoked from JavaScript.
        [JSInvokable]
        public void ShowHelp()
        {
            // Toggled both by the header button and from JavaScript through the reference passed
            // in OnOpenedAsync.
            _help = !_help;
            StateHasChanged();
        }

        /// <summary>
        /// The viewport must be read first, because the size class it computes selects which stored
        /// WindowState is looked up.
        /// </summary>
        private async Task PrepareAsync()
        {
            await ReadViewportAsync();
            await State.EnsureLoadedAsync();

            // Closest saved size class first.
            _normal = null;
            // The first size class that has a stored state wins; if none has one, _normal stays
            // null and Apply falls back to the Width/Height parameters, centred.
            foreach (var sizeClass in WindowSizeClasses.ByDistance(_sizeClass))
            {
                if (State.Get<WindowState>(UiStateKeys.Window(Key, sizeClass)) is { } state)
                {
                    _normal = state;
                    break;
                }
            }

            // A stored maximized flag is restored together with the geometry.
            _maximized = _normal?.Maximized ?? false;
            Apply();
        }

        private async Task ReadViewportAsync()
        {
            // The script is expected to return [width, height]. Each value is floored at 1 so the
            // divisions in RememberAsync and ToggleMaximizeAsync never divide by zero.
            try
            {
                var view = await JS.InvokeAsync<int[]>("prilenix.viewport");
                (_vw, _vh) = (Math.Max(view[0], 1), Math.Max(view[1], 1));
            }
            catch (JSException)
            {
                // Keep the previous viewport.
            }

            // Mobile mode and the size class are recomputed even after a failed read, from
            // whatever viewport values remain.
            _mobile = _vw < 768;
            _sizeClass = WindowSizeClasses.Of(_vw, _vh);
        }

        /// <summary>
        /// Precedence is mobile full-screen, then maximized, then stored fractions, then parameter
        /// defaults. For example, at 1280x800 a maximized window becomes "1264px" by "784px" at x
        /// "8", y "8".
        /// </summary>
        private void Apply()
        {
            if (_mobile)
            {
                _width = "100vw";
                _height = "100%";
                _x = "0";
                _y = "0";
                return;
            }

            if (_maximized)
            {
                var width = Px(_vw - Margin * 2);
                var height = Px(_vh - Margin * 2);
                var x = Num(Margin);
                var y = Num(Margin);
                _width = width;
                _height = height;
                _x = x;
                _y = y;
                return;
            }

            // Requires a positive stored width, so a placeholder state saved with zero geometry
            // falls through to the defaults.
            if (_normal is { Width: > 0 } state)
            {
                // Example at 1280 wide with Width 0.5 and X 0.6: width 640 is clamped to [320,
                // 1264] and stays 640, and x 768 is clamped to [0, 640] and becomes 640, keeping
                // the window fully on screen.
                var width = Math.Clamp(state.Width * _vw, MinWidth, _vw - Margin * 2);
                var height = Math.Clamp(state.Height * _vh, MinHeight, _vh - Margin * 2);
                // Math.Max(0, …) keeps the upper bound from going below the lower one when the
                // window is wider than the viewport.
                var x = Math.Clamp(state.X * _vw, 0, Math.Max(0, _vw - width));
                var y = Math.Clamp(state.Y * _vh, 0, Math.Max(0, _vh - height));
                _width = Px(width);
                _height = Px(height);
                _x = Num(x);
                _y = Num(y);
                return;
            }

            _width = Width;
            _height = Height ?? "auto";
            _x = "center";
            _y = "center";
        }

        private static string Px(double value) => Num(value) + "px";

        /// <summary>
        /// Math.Round uses banker's rounding (2.5 gives "2"), and the invariant culture keeps the
        /// string independent of the user's locale.
        /// </summary>
        private static string Num(double value) => Math.Round(value).ToString(CultureInfo.InvariantCulture);

        private Task OnDragStopAsync(DragStopEventArgs args) => RememberAsync();

        private Task OnResizeStopAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs args) => RememberAsync();

        // The size after dragging or resizing is remembered per window-size class, as fractions.
        private async Task RememberAsync()
        {
            // Geometry is never remembered while maximized or on mobile, so the normal size
            // survives those modes.
            if (!Movable)
                return;

            double[]? rect;
            try
            {
                // The script is expected to return [x, y, width, height] in pixels for the element
                // with this id. Failure or a zero width leaves the stored state unchanged.
                rect = await JS.InvokeAsync<double[]?>("prilenix.elementRect", _id);
            }
            catch (JSException)
            {
                return;
            }

            if (rect == null || rect[2] <= 0)
                return;

            // The viewport is re-read so the fractions and the size class match the current
            // window. For example, a width of 640 at 1280 is stored as 0.5.
            await ReadViewportAsync();
            _normal = new WindowState(rect[0] / _vw, rect[1] / _vh, rect[2] / _vw, rect[3] / _vh, false);
            (_x, _y, _width, _height) = (Num(rect[0]), Num(rect[1]), Px(rect[2]), Px(rect[3]));
            await State.SetAsync(UiStateKeys.Window(Key, _sizeClass), _normal);
        }

        private async Task ToggleMaximizeAsync()
        {
            // Without stored geometry there would be nothing to return to after un-maximizing, so
            // the current on-screen rectangle is captured first.
            if (!_maximized && _normal == null)
            {
                // The current window was never moved: capture its position before maximizing.
                var rect = await JS.InvokeAsync<double[]?>("prilenix.elementRect", _id);
                if (rect != null && rect[2] > 0)
                    _normal = new WindowState(rect[0] / _vw, rect[1] / _vh, rect[2] / _vw, rect[3] / _vh, false);
            }

            _maximized = !_maximized;
            Apply();

            // The maximized flag is stored with the normal geometry, so reopening restores both.
            if (_normal is { } normal)
                await State.SetAsync(UiStateKeys.Window(Key, _sizeClass), normal with { Maximized = _maximized });
            else if (_maximized)
                await State.SetAsync(UiStateKeys.Window(Key, _sizeClass), new WindowState(0, 0, 0, 0, true));

            await RefreshAsync();
        }

        /// <summary>
        /// Deletes the stored state for the current size class only; other size classes keep
        /// theirs.
        /// </summary>
        private async Task RestoreDefaultAsync()
        {
            await State.RemoveAsync(UiStateKeys.Window(Key, _sizeClass));
            _normal = null;
            _maximized = false;
            Apply();
            await RefreshAsync();
        }

        // Re-render, then let the dialog recompute its position.
        private async Task RefreshAsync()
        {
            StateHasChanged();
            // Yields so the queued render with the new size and position can run before the dialog
            // recalculates.
            await Task.Yield();
            if (_dialog != null)
                await _dialog.RefreshPositionAsync();
        }

        private async Task OpenAsPageAsync()
        {
            // Records the preference to open this form as a page before navigating. The navigation
            // still passes through OnLocationChanging, so unsaved changes are still caught.
            await State.SetAsync(UiStateKeys.OpenAs(FormKey!), "page");
            Navigation.NavigateTo(PageUrl!, forceLoad: false, replace: false);
        }

        private async Task OpenInNewTabAsync()
        {
            // PageUrl is resolved against the app's base address so the new tab receives an
            // absolute URL.
            await JS.InvokeVoidAsync("prilenix.openInNewTab", Navigation.ToAbsoluteUri(PageUrl!).ToString());
        }

        private async Task OnOpenedAsync()
        {
            // One reference is created and reused on every open; it is released in DisposeAsync.
            // Script failures during attach are ignored.
            _self ??= DotNetObjectReference.Create(this);
            try
            {
                await JS.InvokeVoidAsync("prilenix.dialogs.attach", _id, _self);
            }
            catch (JSException)
            {
            }
        }

        // Esc presses and the close button go through here.
        private void OnCloseAsync(BeforeCloseEventArgs args)
        {
            // IsInteracted limits the check to user-initiated closes. Cancel keeps the dialog open
            // and the bar asks instead.
            if (args.IsInteracted && !_discard && (HasChanges?.Invoke() ?? false))
            {
                args.Cancel = true;
                _confirm = true;
            }
        }

        /// <summary>
        /// Reports from SfDialog that it was hidden also mark _shown false, so the next
        /// Visible=true from the parent counts as a fresh open. The value is then forwarded for
        /// two-way binding.
        /// </summary>
        private async Task OnVisibleChangedAsync(bool visible)
        {
            if (!visible)
            {
                _shown = false;
                await StopWatchingAsync();
            }

            await VisibleChanged.InvokeAsync(visible);
        }

        // Edit in progress and a link is followed: intercept it instead of navigating silently.
        private ValueTask OnLocationChanging(LocationChangingContext context)
        {
            // Only intercepts while this dialog is shown; otherwise navigation proceeds normally.
            if (_shown && !_discard && (HasChanges?.Invoke() ?? false))
            {
                context.PreventNavigation();
                _pendingUrl = context.TargetLocation;
                _confirm = true;
                // The re-render is posted to the component's dispatcher and not awaited, so the
                // handler returns at once.
                _ = InvokeAsync(StateHasChanged);
            }

            return ValueTask.CompletedTask;
        }

        private async Task DiscardAsync()
        {
            // _discard must be set before NavigateTo, otherwise OnLocationChanging would see the
            // changes again and block the same navigation.
            _discard = true;
            _confirm = false;
            await SetUnsavedAsync(false);

            // A held navigation takes priority over closing; the dialog is not closed explicitly
            // in that case.
            var pending = _pendingUrl;
            if (pending != null)
            {
                _pendingUrl = null;
                Navigation.NavigateTo(pending, forceLoad: false, replace: false);
            }
            else
            {
                await CloseAsync();
            }
        }

        /// <summary>
        /// Drops a held navigation, so following the link again will ask again.
        /// </summary>
        private void KeepEditing()
        {
            _confirm = false;
            _pendingUrl = null;
        }

        private async Task CloseAsync()
        {
            // _shown is cleared before notifying the parent, so the Visible=false that comes back
            // is not treated as a new transition.
            _shown = false;
            await StopWatchingAsync();
            await VisibleChanged.InvokeAsync(false);
        }

        // Dirty state is polled once a second and reported to JavaScript.
        private void StartWatching()
        {
            // Without HasChanges there is nothing to poll.
            if (HasChanges == null)
                return;

            // Cancels any earlier loop so only one poll runs per open dialog.
            _watch?.Cancel();
            _watch = new CancellationTokenSource();

            // Deliberately not awaited: this loop outlives the method that started it.
            var token = _watch.Token;
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    // The check runs through InvokeAsync so HasChanges and the fields are read on
                    // the component's dispatcher rather than the thread-pool thread. Cancelling
                    // the token ends the loop at the next wait.
                    await InvokeAsync(() => SetUnsavedAsync(!_discard && (HasChanges?.Invoke() ?? false)));
                }
            }, token);
        }

        /// <summary>
        /// Called on every close path and on dispose. Nulling the fields lets repeated calls do
        /// nothing more, and unregistering the guard stops navigation interception once hidden.
        /// </summary>
        private async Task StopWatchingAsync()
        {
            _watch?.Cancel();
            _watch = null;
            _navigationGuard?.Dispose();
            _navigationGuard = null;
            await SetUnsavedAsync(false);
        }

        private async Task SetUnsavedAsync(bool unsaved)
        {
            // Redundant updates are skipped. The flag is stored before the call, so a failed
            // script call is not retried until the value changes.
            if (unsaved == _lastUnsaved)
                return;

            _lastUnsaved = unsaved;
            try
            {
                await JS.InvokeVoidAsync("prilenix.dialogs.setUnsaved", _id, unsaved);
            }
            catch (JSException)
            {
            }
        }

        /// <summary>
        /// Stops polling and unregisters the guard before releasing the .NET reference, so no loop
        /// or handler touches this instance afterwards.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await StopWatchingAsync();
            _self?.Dispose();
            Dispose();
        }
    }
}
