using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Security.Claims;
using System.Text.Json;
using PrileNix.Client.Services;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Menu;

namespace PrileNix.Client.Layout;

public partial class NavMenu : ComponentBase, IDisposable
{
    private const string StorageKey = "prilenix.nav.collapsed";
    private bool _loaded;

    // Filled in OnParametersSetAsync: the items the user may see, grouped,
    // leaving out the groups that hold none.
    private readonly List<(MenuGroupDefinition Group, List<MenuItemDefinition> Items)> _groups = [];

    // Groups the user collapsed. Stored inverted, so a group contributed by a
    // pack that installs afterwards opens by default.
    private HashSet<string> _collapsed = [];

    // The current search text, matched against the localised title of every
    // item and group.
    private string _search = "";

    // Hits over Home, the changelog and every visible item, recomputed by Find.
    private List<Hit> _found = [];
    private int _highlighted;

    /// <summary>
    /// Group holds the group's title key, not its Key, and is null for Home and the changelog.
    /// </summary>
    private sealed record Hit(string? Group, string TitleKey, string Href);
    private bool Searching => !string.IsNullOrWhiteSpace(_search);

    /// <summary>
    /// When <c>true</c>, the menu is the narrow rail: a group's items appear on
    /// demand rather than from the stored collapsed state.
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// When <c>true</c>, the rail is open. Used to reset the per-group state and
    /// the search when the rail opens, so each open starts with all groups collapsed.
    /// </summary>
    [Parameter] public bool Open { get; set; }

    // Groups the user has opened on the rail. The set is cleared when the rail
    // opens, and is the only state that governs expansion in Compact mode (the
    // stored _collapsed is unrelated there).
    private readonly HashSet<string> _opened = [];
    /// <summary>
    /// Open as of the previous parameter pass, so the reset runs only when the rail goes from
    /// closed to open.
    /// </summary>
    private bool _wasOpen;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    [Inject] private ChangelogNotice Changelog { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private MenuBadgeService Badges { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ICultureService Culture { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;

    // The filters, items and groups packs registered.
    [Inject] private IEnumerable<IMenuItemFilter> Filters { get; set; } = [];
    [Inject] private IEnumerable<MenuItemDefinition> Items { get; set; } = [];
    [Inject] private IEnumerable<MenuGroupDefinition> Groups { get; set; } = [];

    protected override void OnInitialized()
    {
        Culture.Changed += OnCultureChanged;
        Navigation.LocationChanged += OnLocationChanged;
        Badges.Changed += OnBadgesChanged;
        Changelog.Changed += OnBadgesChanged;
    }

    // A pill value capped at two digits, so a busy queue cannot stretch it.
    private static string Badge(int count) => count <= 99 ? count.ToString() : "99+";

    /// <summary>
    /// Badge and changelog events may be raised outside the renderer's context.
    /// </summary>
    private void OnBadgesChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnParametersSetAsync()
    {
        if (Open && !_wasOpen)
        {
            _opened.Clear();
            ClearSearch();
        }
        _wasOpen = Open;

        // Skip rebuilding when the cascaded authentication state is the one the
        // menu was already built for.
        if (AuthenticationState is not null && ReferenceEquals(_builtFor, AuthenticationState))
        {
            return;
        }
        // Recorded before the await, so a second parameter pass for the same task returns early. A
        // null task never matches and rebuilds every time.
        _builtFor = AuthenticationState;

        var authState = AuthenticationState is null ? null : await AuthenticationState;
        var user = authState?.User;

        // Permission first, synchronously: the lists do not need a request.
        var visible = Items.Where(i => i.Permission is null || (user?.HasClaim("permission", i.Permission) ?? false)).ToList();

        // Then ask each filter, for the items that survived, but only once the
        // user is known to be signed in. A filter that cannot answer leaves its
        // item shown (the API behind it still decides).
        if (user?.Identity?.IsAuthenticated ?? false)
        {
            // Filters run in turn, each seeing only the items the previous one kept. Exceptions
            // other than the three caught here propagate.
            foreach (var filter in Filters)
            {
                var kept = new List<MenuItemDefinition>();
                foreach (var item in visible)
                {
                    bool show;
                    try
                    {
                        show = await filter.IsVisibleAsync(item);
                    }
                    catch (Exception e) when (e is HttpRequestException or ApiException or TaskCanceledException)
                    {
                        show = true;
                    }
                    if (show)
                    {
                        kept.Add(item);
                    }
                }
                visible = kept;
            }
        }

        // Groups follow the user's stored group order; items sort by their own
        // order within each group, and a group left with none is dropped.
        _groups.Clear();
        foreach (var g in MenuOrder.Arrange(Groups, g => g.Key, g => g.Order, Auth.User?.MenuGroupOrder, "administration"))
        {
            var items = visible.Where(i => i.GroupKey == g.Key).OrderBy(i => i.Order).ToList();
            if (items.Count > 0)
            {
                _groups.Add((g, items));
            }
        }

        // Rerun after the groups change, so hits cover only items still visible.
        Find();

        if (user?.Identity?.IsAuthenticated == true)
        {
            await Badges.StartAsync(user);
            await Changelog.CheckAsync();
        }
    }

    private Task<AuthenticationState>? _builtFor;

    // The collapsed group keys are stored locally, so the menu opens as it was left.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _loaded)
        {
            return;
        }
        _loaded = true;

        try
        {
            var stored = await JS.InvokeAsync<string?>("prilenix.localGet", StorageKey);
            // A missing or empty value, or stored JSON null, means no group is collapsed.
            _collapsed = !string.IsNullOrEmpty(stored)
                ? JsonSerializer.Deserialize<HashSet<string>>(stored) ?? []
                : [];
            // The stored state arrives after the first render, so a render has to be requested.
            StateHasChanged();
        }
        catch (Exception e) when (e is JSException or JsonException)
        {
            // When storage cannot be read, every group starts expanded.
            _collapsed = [];
        }
    }

    // Reading the text on every keystroke, so the menu follows the list as it
    // narrows rather than after a submit.
    private void OnSearch(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? "";
        Find();
    }

    // Matches Home, the changelog and every visible item against the search
    // text, using the localised titles of the item and of its group.
    private void Find()
    {
        // The highlight restarts at the first hit whenever the list changes, so it never points
        // past the new list.
        _highlighted = 0;
        _found = Searching
            ? new[] { new Hit(null, "Menu.Home", ""), new Hit(null, "Menu.Changelog", "changelog") }.Where(h => h.Href != "changelog" || !Changelog.Hidden)
                .Concat(_groups.SelectMany(g => g.Items.Select(i => new Hit(g.Group.TitleKey, i.TitleKey, i.Href))))
                .Where(h => MenuSearch.Matches(_search, L[h.TitleKey], h.Group is null ? null : L[h.Group].Value))
                .ToList()
            : [];
    }

    // The keys that walk the found list, and Escape, which closes it.
    private void OnSearchKey(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "Enter":
                // With no hits the index 0 is out of range, so Enter does nothing.
                if (_highlighted < _found.Count)
                {
                    // Read the href before ClearSearch, which empties _found and would leave the
                    // index pointing at nothing.
                    var href = _found[_highlighted].Href;
                    ClearSearch();
                    Navigation.NavigateTo(href);
                }
                break;
            case "ArrowDown":
                // Clamped to the last hit: with 3 hits the index stops at 2, and with none it
                // stays 0.
                _highlighted = Math.Min(_highlighted + 1, Math.Max(0, _found.Count - 1));
                break;
            case "ArrowUp":
                _highlighted = Math.Max(_highlighted - 1, 0);
                break;
            case "Escape":
                ClearSearch();
                break;
        }
    }

    // Empties the search, bringing back the grouped menu.
    private void ClearSearch()
    {
        _search = "";
        Find();
    }

    private void OnCultureChanged()
    {
        // Titles are localised, so a new culture can change which entries match.
        Find();
        StateHasChanged();
    }

    private async Task ToggleAsync(string key, bool expanded)
    {
        if (Compact)
        {
            // Rail state stays in memory and is never written to storage.
            if (expanded) { _opened.Remove(key); } else { _opened.Add(key); }
            return;
        }
        // expanded comes from the render, so a group held open by the current page is still marked
        // collapsed here and closes once the user leaves that page.
        if (expanded) { _collapsed.Add(key); } else { _collapsed.Remove(key); }
        try
        {
            // The whole set is rewritten on each toggle.
            await JS.InvokeVoidAsync("prilenix.localSet", StorageKey, JsonSerializer.Serialize(_collapsed));
        }
        catch (JSException) { /* storage unavailable: the mark holds until the next load */ }
    }

    // Whether the current page is one of the group's own entries, so that group
    // stays open however it was left.
    private bool ContainsCurrentPage(IEnumerable<MenuItemDefinition> items)
    {
        // Query and fragment are dropped and the trailing slash trimmed. For example,
        // "orders/12/?tab=2" becomes "orders/12", which matches href "orders" through the
        // "orders/" prefix but not "ordersx". An empty href (Home) never matches.
        var path = Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].TrimEnd('/');
        return items.Any(i => i.Href.Length > 0 && (path == i.Href.TrimEnd('/') || path.StartsWith(i.Href.TrimEnd('/') + "/", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Re-rendered so the group holding the new page opens. InvokeAsync is used because the event
    /// may be raised outside the renderer's context.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args) => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Culture.Changed -= OnCultureChanged;
        Navigation.LocationChanged -= OnLocationChanged;
        Badges.Changed -= OnBadgesChanged;
        Changelog.Changed -= OnBadgesChanged;
    }
}
