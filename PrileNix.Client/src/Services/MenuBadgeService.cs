using System.Security.Claims;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Operations;

namespace PrileNix.Client.Services;

/// <summary>
/// The one place every counter on the menu is read.
/// <para>
/// The counters are refetched every minute and on every live notice. The summary is one GET
/// for the whole menu, and each visible panel that declares its own endpoint adds one more.
/// </para>
/// </summary>
public sealed class MenuBadgeService : IMenuBadges, IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    private const string Endpoint = "api/menu/badges";

    private readonly IApiClient api;
    private readonly OperationsService operations;
    private readonly MenuBadgeDefinition[] _all;
    private Dictionary<string, int> _server;
    private readonly Dictionary<string, int> _own;
    private MenuBadgeDefinition[] _visible;
    private Timer? _timer;
    private int _refreshing;

    public MenuBadgeService(IApiClient api, IEnumerable<MenuBadgeDefinition> definitions, OperationsService operations)
    {
        this.api = api;
        this.operations = operations;
        // Href keys both dictionaries, so for a duplicate Href only the first definition is kept.
        _all = [.. definitions.DistinctBy(d => d.Href)];
        _server = new Dictionary<string, int>(StringComparer.Ordinal);
        _own = new Dictionary<string, int>(StringComparer.Ordinal);
        _visible = [];
    }

    /// <summary>Fires at the end of every load, and when the counters are cleared.</summary>
    public event Action? Changed;

    /// <summary>
    /// A missing entry counts as 0 on either side. For example, summary 2 plus the panel's own 3
    /// shows 5.
    /// </summary>
    public int Count(string href) => _server.GetValueOrDefault(href) + _own.GetValueOrDefault(href);

    /// <summary>Called after sign-in — starts the trigger and fetches immediately.</summary>
    public async Task StartAsync(ClaimsPrincipal user)
    {
        // Visibility is recomputed on every call, even while the timer runs, so a repeated start
        // picks up new permissions without subscribing twice.
        _visible = [.. _all.Where(d => d.Permission is null || user.HasClaim("permission", d.Permission))];
        if (_timer is not null)
        {
            return;
        }
        operations.NoticeReceived += OnNotice;
        // The first tick comes after one minute. The immediate fetch is the await below.
        _timer = new Timer(_ => _ = RefreshAsync(), null, Every, Every);
        await RefreshAsync();
    }

    /// <summary>Called on logout — counters belong to the user who asked for them.</summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        operations.NoticeReceived -= OnNotice;
        // Every href reads 0 until the next StartAsync loads again.
        _server = new Dictionary<string, int>(StringComparer.Ordinal);
        _own.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Default (null): the summary plus every panel this user may open — the whole menu.
    /// Named href: the summary plus that one panel, which the open screen can force after
    /// it has changed something.
    /// </summary>
    public async Task RefreshAsync(string? href = null)
    {
        // One load at a time: the minute trigger, a live notice and a screen's own call can
        // all land together, and a call that lands while a load runs is dropped.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }
        try
        {
            // One failed panel must not blank the others, and a failed summary must not either.
            try
            {
                Dictionary<string, int> summary = await api.GetAsync<Dictionary<string, int>>(Endpoint);
                // Copied with the Ordinal comparer so lookups match _own's keys. On failure the
                // previous summary stays.
                _server = new Dictionary<string, int>(summary, StringComparer.Ordinal);
            }
            catch (ApiException)
            {
            }
            foreach (MenuBadgeDefinition definition in _visible.Where(b => href is null || b.Href == href))
            {
                try
                {
                    // A failed panel keeps its previous value.
                    _own[definition.Href] = await api.GetAsync<int>(definition.Endpoint);
                }
                catch (ApiException)
                {
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
        }
        // Fires after every finished load, even when every request failed. A dropped call fires
        // nothing.
        Changed?.Invoke();
    }

    /// <summary>
    /// Any notice can move a count, and the server has no typed notice per counter, so
    /// every notice refetches the whole menu.
    /// </summary>
    private void OnNotice(UserNoticeDto notice) => _ = RefreshAsync();

    public void Dispose() => _timer?.Dispose();
}
