using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Operations;

namespace PrileNix.Client.Services;

/// <summary>
/// The operations and notices sent to this client, kept current through
/// <c>api/operations/hub</c>.
/// </summary>
public sealed class OperationsService(
    IApiClient api,
    IRealtimeConnections realtime,
    INotifier notifier,
    IStringLocalizer localizer) : IOperations, IAsyncDisposable
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Both lists are replaced, never mutated, so Items and Notices can be read without the lock.
    /// </summary>
    private List<OperationDto> _items = [];

    private HubConnection? _hub;
    private Task? _starting;

    public IReadOnlyList<OperationDto> Items => _items;

    public event Action? Changed;

    public event Action<OperationDto>? Finished;

    private List<UserNoticeDto> _notices = [];

    public IReadOnlyList<UserNoticeDto> Notices => _notices;

    public event Action<UserNoticeDto>? NoticeReceived;

    public event Action? NoticesChanged;

    public void DismissNotice(Guid id)
    {
        using (_lock.EnterScope())
        {
            // An unknown id leaves the list as it was but still raises NoticesChanged.
            _notices = [.. _notices.Where(n => n.Id != id)];
        }
        NoticesChanged?.Invoke();
    }

    /// <summary>
    /// Newest first, and kept short — at most twenty notices.
    /// </summary>
    private void Notice(UserNoticeDto notice)
    {
        using (_lock.EnterScope())
        {
            // The new notice plus the first 19 old ones: with 20 stored, the oldest falls off.
            _notices = [notice, .._notices.Take(19)];
        }

        // The list is updated before NoticeReceived, so its handlers already find the notice in
        // Notices.
        NoticesChanged?.Invoke();
        NoticeReceived?.Invoke(notice);
    }

    /// <summary>
    /// Every caller shares one start until StopAsync clears the task.
    /// </summary>
    public Task EnsureStartedAsync() => _starting ??= StartAsync();

    private async Task StartAsync()
    {
        try
        {
            _hub = realtime.Create("api/operations/hub");
            // Handlers are registered before the connection starts so no message arriving at once
            // is missed.
            _hub.On<OperationDto>("OperationChanged", Apply);
            _hub.On<Guid>("OperationRemoved", Remove);
            _hub.On<UserNoticeDto>("UserNotice", Notice);

            // A dropped connection comes back with nothing of what happened
            // while it was out, so the list is refetched rather than trusted.
            _hub.Reconnected += async _ => await LoadAsync();

            await _hub.StartAsync();
        }
        catch (Exception)
        {
            // Without the hub the list is only as current as the last load.
        }

        // Loads after the hub is up, so anything before is in the fetched list and anything after
        // arrives as a message; it runs even when the hub failed.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var operations = await api.GetAsync<List<OperationDto>>("api/operations");

            using (_lock.EnterScope())
            {
                // Assigned directly rather than through Apply, so operations that finished while
                // away raise no toast and no Finished.
                _items = operations;
            }

            Changed?.Invoke();
        }
        catch (ApiException)
        {
            // An empty list, not an error, when the list cannot be had.
        }
    }

    /// <summary>
    /// Adds an operation that has only just started, for the window that
    /// started it — the hub will send the same one a moment later, which
    /// replaces this rather than adding to it.
    /// </summary>
    public void Track(OperationDto operation) => Apply(operation);

    public async Task DismissAsync(Guid id)
    {
        // Removed locally before the server call so the screen does not wait on it.
        Remove(id);

        try
        {
            await api.DeleteAsync($"api/operations/{id}");
        }
        catch (ApiException)
        {
            // Gone from this screen either way.
        }
    }

    public async Task StopAsync()
    {
        // Cleared first so the next EnsureStartedAsync starts a new connection.
        _starting = null;

        using (_lock.EnterScope())
        {
            _items = [];
            _notices = [];
        }

        NoticesChanged?.Invoke();

        // The field is taken and nulled before the await, so the hub is disposed once.
        var hub = _hub;
        if (hub is not null)
        {
            _hub = null;
            await hub.DisposeAsync();
        }

        Changed?.Invoke();
    }

    private void Apply(OperationDto operation)
    {
        OperationDto? previous;

        using (_lock.EnterScope())
        {
            previous = _items.FirstOrDefault(o => o.Id == operation.Id);

            // A terminal state already seen is not reopened by a message that
            // was overtaken on the way here — nothing goes back to running.
            if (previous is not null
                && previous.State is not OperationState.Running
                && operation.State is OperationState.Running)
            {
                return;
            }

            // Replaces any entry with the same id, then sorts newest StartedAt first; a stable
            // sort keeps the new copy ahead of ties.
            _items = [operation, .. _items.Where(o => o.Id != operation.Id)];
            _items = [.. _items.OrderByDescending(o => o.StartedAt)];
        }

        Changed?.Invoke();

        // A toast per completion, and only the first one: an operation already
        // known to have finished is not announced again.
        if (operation.State is not OperationState.Running
            && previous?.State is null or OperationState.Running)
        {
            var title = localizer[operation.TitleKey, Args(operation.TitleArgs)];
            // With no ResultKey the notice reads as the title and a bare colon, e.g. "Import: ".
            var result = operation.ResultKey is null
                ? ""
                : localizer[operation.ResultKey, Args(operation.ResultArgs)].Value;

            // Every terminal state other than Done is reported as an error.
            if (operation.State == OperationState.Done)
            {
                notifier.Success($"{title}: {result}");
            }
            else
            {
                notifier.Error($"{title}: {result}");
            }

            Finished?.Invoke(operation);
        }
    }

    private void Remove(Guid id)
    {
        using (_lock.EnterScope())
        {
            _items = _items.Where(o => o.Id != id).ToList();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The stored arguments as format arguments for the localizer.
    /// </summary>
    public static object[] Args(IReadOnlyList<string> arguments) => [.. arguments.Cast<object>()];

    public async ValueTask DisposeAsync()
    {
        if (_hub is not null) await _hub.DisposeAsync();
    }
}
