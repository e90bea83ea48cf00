using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Layout;

/// <summary>
/// Names the database when, and only when, it is a test one.
/// </summary>
/// <remarks>
/// Production databases say nothing — the banner is absent rather than saying
/// "Production", which would be noise on every screen of every real install.
/// </remarks>
public class TestDatabaseBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// While the tab's title carries the marker.
    /// </summary>
    /// <remarks>
    /// Static, so the title is marked once for the app rather than once per
    /// instance of this component; cleared again once the signed-in database is not a test one.
    /// </remarks>
    private static bool _titleMarked;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private IStringLocalizer L { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var database = Auth.User?.Database;

        // A missing user, a missing database or a non-test database all render nothing.
        if (database is not { IsTest: true }) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app-test-database");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddContent(3, L["App.TestDatabase"]);
        __builder.AddContent(4, ": ");
        __builder.AddContent(5, database.Name);
        __builder.CloseElement();
    }

    /// <summary>
    /// Re-renders on sign-in and sign-out so the banner follows the current database; undone in
    /// Dispose. Renders again once the stored session is restored, since after a page load the
    /// layout renders before it is.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Auth.Changed += OnChanged;
        return Auth.InitializeAsync();
    }

    private void OnChanged()
    {
        // AuthState changes on SignalR's thread.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var database = Auth.User is null ? null : Auth.User.Database;

        // The title, once per change of database — not once per render.
        if (_titleMarked == (database is { IsTest: true })) return;

        // Set before the await, so a render that overlaps the script call does not mark the
        // title twice.
        _titleMarked = !_titleMarked;
        await JS.InvokeVoidAsync("prilenix.markTitle", _titleMarked ? "TEST · " : "");
    }

    public void Dispose() => Auth.Changed -= OnChanged;
}
