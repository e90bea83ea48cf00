/*
 * Backs a Blazor page where an operator edits the backup schedule, manages backup destinations,
 * and starts or watches backup runs. All data comes from the plan returned by the operator client,
 * and Show copies that plan into the editable form and the lists. Page calls go through TryAsync,
 * which reports errors on the page, and dialog calls go through DialogAsync, which reports errors
 * in the dialog; both set _busy while they work. While any run has Running status, FollowAsync
 * polls the runs every three seconds and then reloads the plan. Dispose cancels the token that
 * ends this polling.
 */
using System.Runtime.CompilerServices;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PrileNix.Client.Pages;

public partial class OperatorCopies : IDisposable
{
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] OperatorClient Operators { get; set; } = null!;
    [Inject] IStringLocalizer L { get; set; } = null!;

    BackupPlanDto? _plan;
    List<BackupTargetDto> _targets = [];
    List<BackupRunDto> _runs = [];
    /// <summary>
    /// Editable copy of the plan fields. The time is kept apart in _time and written back as text
    /// only in SaveAsync.
    /// </summary>
    SaveBackupPlanRequest _model = new();
    TimeOnly? _time;
    /// <summary>
    /// Show always clears these, so a saved password never stays in the form.
    /// </summary>
    string? _password, _passwordRepeat;
    string? _error;
    bool _busy;

    // Dialog, v którym się edytuje (albo zakłada) miejsce kopii.
    bool _dialogOpen;
    string? _dialogError;
    /// <summary>
    /// Set only after a test succeeds. Open and the start of every DialogAsync clear it, so any
    /// later dialog action needs a new test.
    /// </summary>
    bool _tested;
    BackupTargetDto? _editing;
    SaveBackupTargetRequest _target = new();
    /// <summary>
    /// Kept apart from _target and copied into it by Request only when not empty.
    /// </summary>
    string? _secret;

    readonly IReadOnlyList<ListAction<BackupTargetDto>> _targetActions;
    readonly CancellationTokenSource _closed = new();

    public OperatorCopies()
    {
        // Built in the constructor because the lambdas call instance methods, which a field
        // initializer cannot reference.
        _targetActions =
        [
            SimpleListActions.Edit<BackupTargetDto>("operator.copies.edit", t => OpenAsync(t)),
            SimpleListActions.Delete<BackupTargetDto>("operator.copies.delete", t => DeleteAsync(t))
        ];
    }

    /// <summary>
    /// True when at least one loaded run is running. It is also the loop condition of FollowAsync.
    /// </summary>
    bool Running
        => _runs.Any(r => r.Status == BackupRunStatus.Running);

    // Hasło nie wraca nigdy. Puste w dialogu przy edycji znaczy:
    // zatrzymaj obecne.
    string? SecretHint
        => _editing?.HasSecret == true ? L["Copies.PasswordSet"].Value : null;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();

        // Operator mógł wrócić do strony przy trwającej kopii jakiegoś
        // menedżera — bieg trzeba dociągnąć, nie zakładać, że go uruchomił.
        if (Running) _ = FollowAsync();
    }

    Task LoadAsync()
        => TryAsync(async () => Show(await Operators.GetBackupPlanAsync()));

    void Show(BackupPlanDto plan)
    {
        _plan = plan;
        _targets = [.. plan.Targets];
        _runs = [.. plan.Runs];
        _model = new SaveBackupPlanRequest
        {
            Enabled = plan.Enabled,
            IncludeFiles = plan.IncludeFiles,
            KeepDaily = plan.KeepDaily,
            KeepWeekly = plan.KeepWeekly
        };
        // Parses only strict 24-hour "HH:mm". For example, "07:30" gives 07:30, while "7:30" or an
        // empty string gives null and leaves the picker empty.
        _time = TimeOnly.TryParseExact(plan.Time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t : null;
        _password = null;
        _passwordRepeat = null;
    }

    async Task SaveAsync()
    {
        // Null and empty count as equal, so two blank fields pass. "abc" against null stops here
        // before anything is sent.
        if ((_password ?? "") != (_passwordRepeat ?? ""))
        {
            _error = L["Copies.PasswordsDiffer"];
            return;
        }
        // A cleared time is sent as an empty string, not null.
        _model.Time = _time?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // An empty password becomes null, so the request carries no password.
        _model.Password = string.IsNullOrEmpty(_password) ? null : _password;
        await TryAsync(async () => Show(await Operators.SaveBackupPlanAsync(_model)));
    }

    async Task RunAsync()
    {
        // Polling starts only if both the start call and the run reload succeed. It is not
        // awaited, so the button handler returns at once.
        if (await TryAsync(async () =>
            {
                await Operators.StartBackupAsync();
                _runs = await Operators.GetBackupRunsAsync();
            }))
        {
            _ = FollowAsync();
        }
    }

    // Co trzy sekundy odpytywane tylko biegi — miejsca i harmonogram
    // dociąga się dopiero po biegu.
    async Task FollowAsync()
    {
        try
        {
            while (Running)
            {
                // Waits before each poll, so the first refresh comes three seconds later. Dispose
                // cancels the delay, and the OperationCanceledException ends the loop silently.
                await Task.Delay(3000, _closed.Token);
                _runs = await Operators.GetBackupRunsAsync();
                StateHasChanged();
            }
            // Po biegu plan jest jak po zapisie — ostatnie wykonanie, następne.
            _plan = await Operators.GetBackupPlanAsync();
            // Only targets and runs are refreshed. Show is not called, so unsaved edits and
            // passwords in the form survive.
            _targets = [.. _plan.Targets];
            _runs = [.. _plan.Runs];
            StateHasChanged();
        }
        catch (ApiException e) { _error = e.Message; StateHasChanged(); }
        catch (OperationCanceledException) { }
    }

    // ── Miejsca kopii ────────────────────────────────────────────────────────

    Task OpenNewAsync()
    {
        Open(null, new SaveBackupTargetRequest());
        return Task.CompletedTask;
    }

    Task OpenAsync(BackupTargetDto t)
    {
        // Copies every shown field except the secret, which the dialog always starts without.
        Open(t, new SaveBackupTargetRequest
        {
            Kind = t.Kind,
            Name = t.Name,
            Enabled = t.Enabled,
            Path = t.Path,
            Host = t.Host,
            Port = t.Port,
            UserName = t.UserName,
            Tls = t.Tls,
            Endpoint = t.Endpoint,
            Region = t.Region,
            Bucket = t.Bucket,
            AccessKey = t.AccessKey,
            PathStyle = t.PathStyle
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resets all dialog state for a fresh start, then re-renders so the dialog appears.
    /// </summary>
    void Open(BackupTargetDto? editing, SaveBackupTargetRequest request)
    {
        _editing = editing;
        _target = request;
        _secret = null;
        _dialogError = null;
        _tested = false;
        _dialogOpen = true;
        StateHasChanged();
    }

    Task TestAsync()
        => DialogAsync(async () =>
        {
            await Operators.TestBackupTargetAsync(_editing?.Id, Request());
            _tested = true;
        });

    Task SaveTargetAsync()
        => DialogAsync(async () =>
        {
            await Operators.SaveBackupTargetAsync(_editing?.Id, Request());
            // Runs only if the save succeeded. An ApiException skips these lines and leaves the
            // dialog open with its error.
            _dialogOpen = false;
            await ReloadTargetsAsync();
        });

    SaveBackupTargetRequest Request()
    {
        // Changes _target in place on each call. An empty secret becomes null.
        _target.Secret = string.IsNullOrEmpty(_secret) ? null : _secret;
        return _target;
    }

    async Task DeleteAsync(BackupTargetDto target)
    {
        // Asks through the browser's confirm. Cancelling returns before any API call.
        if (!await JS.InvokeAsync<bool>("confirm", L["Copies.TargetDeleteConfirm", target.Name].Value))
            return;
        await TryAsync(async () =>
        {
            await Operators.DeleteBackupTargetAsync(target.Id);
            await ReloadTargetsAsync();
        });
    }

    // Po zmianie miejsca odświeża się plan i lista miejsc — biegi zostają.
    async Task ReloadTargetsAsync()
    {
        _plan = await Operators.GetBackupPlanAsync();
        _targets = [.. _plan.Targets];
    }

    async Task DialogAsync(Func<Task> action)
    {
        // Unlike TryAsync, this does not call StateHasChanged. It catches only ApiException, and
        // other exceptions propagate after _busy is reset.
        _busy = true;
        _dialogError = null;
        _tested = false;
        try { await action(); }
        catch (ApiException e) { _dialogError = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns true only if the action finished. The finally block resets _busy and re-renders on
    /// both paths.
    /// </summary>
    async Task<bool> TryAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        try { await action(); return true; }
        catch (ApiException e) { _error = e.Message; return false; }
        finally { _busy = false; StateHasChanged(); }
    }

    /// <summary>
    /// Looks up "Error." plus the code. It returns the localized text if that resource exists,
    /// otherwise the raw code, and "" for null or empty.
    /// </summary>
    string Error(string? error)
        => string.IsNullOrEmpty(error)
            ? ""
            : L["Error." + error] is { ResourceNotFound: false } r ? r.Value : error;

    // Adres miejsca, żeby przy dwóch takich samych napędach
    // od razu było widać, gdzie trafi która kopia.
    static string Address(BackupTargetDto t) => t.Kind switch
    {
        BackupTargetKind.Folder => t.Path ?? "",
        BackupTargetKind.Ftp => $"{(t.Tls ? "ftps" : "ftp")}://{t.Host}{(t.Port is { } p ? ":" + p : "")}/{t.Path?.TrimStart('/')}",
        _ => $"{t.Endpoint ?? "Amazon S3 " + t.Region} – {t.Bucket}/{t.Path}"
    };

    /// <summary>
    /// Any other status, including Running, gets the plain badge.
    /// </summary>
    static string Css(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Ok => "app-badge app-badge-success",
        BackupRunStatus.Failed => "app-badge app-badge-danger",
        BackupRunStatus.Partial => "app-badge app-badge-warning",
        _ => "app-badge"
    };

    /// <summary>
    /// For example, 0 gives "0 KB", 500 gives Math.Max(1, 0) = "1 KB", 1536 gives "1 KB", and
    /// 3·2^30 gives "3.0 GB". The decimal separator follows the current culture.
    /// </summary>
    static string Size(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / 1024.0 / 1024 / 1024:0.0} GB"
            : bytes >= 1L << 20 ? $"{bytes / 1024.0 / 1024:0.0} MB"
            : bytes == 0 ? "0 KB"
            : $"{Math.Max(1, bytes / 1024)} KB";

    public void Dispose()
    {
        // Cancels before disposing so a pending FollowAsync delay ends instead of waiting on a
        // disposed source.
        _closed.Cancel();
        _closed.Dispose();
    }
}
