/*
 * Base class for plugin components that injects shared client services and wraps API calls with
 * user feedback. TryAsync turns an ApiException into an error notification, RunAsync layers a busy
 * indicator and optional cancellation over it, and StartInBackgroundAsync hands a started
 * operation to the tracker. The component subscribes to culture changes in OnInitialized and
 * unsubscribes in Dispose, rerendering so localized text updates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Client;

public abstract class PluginComponentBase : ComponentBase, IDisposable
{
    [Inject] protected IStringLocalizer L { get; set; } = null!;
    [Inject] protected ICultureService Culture { get; set; } = null!;
    [Inject] protected IApiClient Api { get; set; } = null!;
    [Inject] protected INotifier Notifier { get; set; } = null!;
    [Inject] protected IThemeService Themes { get; set; } = null!;
    [Inject] protected IDocumentTypes DocumentTypes { get; set; } = null!;
    [Inject] protected IBusyIndicator Busy { get; set; } = null!;
    [Inject] protected IOperations Operations { get; set; } = null!;

    protected Syncfusion.Blazor.Theme ChartTheme => Themes.ChartTheme;
    protected string[] ChartPalette => Themes.ChartPalette;

    [CascadingParameter] protected Task<AuthenticationState>? AuthenticationState { get; set; }

    /// <summary>
    /// Subclasses overriding OnInitialized must call the base, or the component won't rerender on
    /// culture changes.
    /// </summary>
    protected override void OnInitialized() => Culture.Changed += OnCultureChanged;
    protected virtual void Dispose(bool disposing) { }

    /// <summary>
    /// Returns false when no authentication state is cascaded; otherwise checks for a "permission"
    /// claim with exactly the given value.
    /// </summary>
    protected async Task<bool> HasPermissionAsync(string permission) =>
        AuthenticationState is not null
        && (await AuthenticationState).User.HasClaim("permission", permission);

    protected async Task<Guid?> CurrentUserIdAsync()
    {
        var state = AuthenticationState is null ? null : await AuthenticationState;
        var claim = state?.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // Null when there is no state, no name-identifier claim, or its value is not a GUID.
        return Guid.TryParse(claim, out var id) ? id : null;
    }

    protected List<SelectOption<TEnum>> EnumOptions<TEnum>() where TEnum : struct, Enum =>
        Enum.GetValues<TEnum>().Select(v => new SelectOption<TEnum>(v, L.Enum(v))).ToList();

    private void OnCultureChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only ApiException is caught and reported; any other exception propagates to the caller.
    /// </summary>
    protected async Task<bool> TryAsync(Func<Task> operation, string? successMessageKey = null)
    {
        try
        {
            await operation();
            if (successMessageKey is not null) Notifier.Success(L[successMessageKey]);
            return true;
        }
        catch (ApiException ex)
        {
            // Appends every message from all error entries, space-separated: message "Invalid"
            // with errors {Name: ["Required"]} gives "Invalid Required".
            var extra = ex.Error.Errors is { Count: > 0 } errors
                ? " " + string.Join(" ", errors.SelectMany(e => e.Value))
                : "";
            Notifier.Error(ex.Error.Message + extra);
            return false;
        }
    }

    protected async Task<bool> RunAsync(Func<CancellationToken, Task> operation, string busyKey, string? successMessageKey = null, bool cancellable = false)
    {
        using CancellationTokenSource cancellation = new();
        using IDisposable busy = Busy.Begin(L[busyKey], cancellable ? cancellation.Cancel : null);
        // A cancel from the busy indicator surfaces as OperationCanceledException and returns
        // false with no error; cancellations from other sources still propagate.
        try
        {
            return await TryAsync(() => operation(cancellation.Token), successMessageKey);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Non-cancellable overload; the token is ignored.
    /// </summary>
    protected Task<bool> RunAsync(Func<Task> operation, string busyKey, string? successMessageKey = null) =>
        RunAsync(_ => operation(), busyKey, successMessageKey);

    protected async Task<OperationDto?> StartInBackgroundAsync(Func<Task<OperationDto>> start)
    {
        OperationDto? operation = null;
        // The lambda captures the result into operation because TryAsync only reports success, so
        // tracking and the notice happen only when start succeeded.
        if (await TryAsync(async () => operation = await start())
            && operation is not null)
        {
            Operations.Track(operation);
            Notifier.Success(L["Operations.Started", L[operation.TitleKey, operation.TitleArgs.Cast<object>().ToArray()]]);
        }
        return operation;
    }

    public void Dispose()
    {
        Culture.Changed -= OnCultureChanged;
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
