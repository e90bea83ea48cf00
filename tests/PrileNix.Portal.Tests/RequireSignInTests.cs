/*
 * Renders the Sales portal's documents page with bUnit, using local IPortalSession and IPortalApi
 * implementations. It checks that RequireSignIn sends an anonymous visitor to the sign-in page
 * with the page's own address and makes no API call. A signed-in visitor stays on the page and
 * sees the list. The private classes record API requests and return fixed data, and the localizer
 * echoes keys so text checks do not depend on translations.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Portal;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Portal;
using PrileNix.Sales.Portal.Pages;

namespace PrileNix.Portal.Tests;

/// <summary>
/// PrileNix.Sales.Portal's documents page behind PrileNix.Contracts.Portal's RequireSignIn, wired as the portal wires it: the app info first,
/// then the Sales portal plugin's Configure (which names the sign-in page).
/// </summary>
public sealed class RequireSignInTests : BunitContext
{
    /// <summary>
    /// bUnit makes a new instance per test, so each test starts with no session and no recorded
    /// calls.
    /// </summary>
    private readonly Session _session = new();
    private readonly Api _api = new();

    public RequireSignInTests()
    {
        // Loose mode lets any JS call the page makes return a default instead of failing the
        // render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(new PortalAppInfo(PortalAppInfo.PortalId, "/portal/"));
        new SalesPortalPlugin().Configure(Services);
        // The test's own session and API objects are registered as singletons, so the assertions
        // see exactly what the page did with them.
        Services.AddSingleton<IPortalSession>(_session);
        Services.AddSingleton<IPortalApi>(_api);
        Services.AddSingleton<IPortalCulture>(new PortalCultureStub());
        Services.AddSingleton<IStringLocalizer, KeyLocalizer>();
    }

    [Fact]
    public void Without_a_session_a_page_sends_to_sign_in_with_its_own_address_and_shows_and_asks_nothing()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("documents?page=2");

        var page = Render<Documents>();

        // The return parameter carries the path and query, URL-encoded: documents?page=2 becomes
        // documents%3Fpage%3D2.
        Assert.Equal("http://localhost/login?return=documents%3Fpage%3D2", navigation.Uri);
        Assert.Empty(page.FindAll("table"));
        // An empty call list shows the page asked the API for nothing on its way to sign-in.
        Assert.Empty(_api.Calls);
    }

    [Fact]
    public void With_a_session_the_page_stays_and_lists_the_accounts_documents()
    {
        // A session valid for another hour counts as signed in, since IsSignedIn only checks that
        // Current is set.
        _session.Current = new PortalSession("token", DateTimeOffset.UtcNow.AddHours(1), "Portal Buyer", "buyer@portal.test");
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("documents");

        var page = Render<Documents>();

        Assert.Equal("http://localhost/documents", navigation.Uri);
        // Exactly one request is made, and it is for the documents list.
        Assert.Equal(["public/sales/portal/documents"], _api.Calls);
        Assert.Contains("FV/1/2026", page.Find("table").TextContent);
    }

    private sealed class Session : IPortalSession
    {
        public PortalSession? Current { get; set; }
        public bool IsSignedIn => Current is not null;
        public event Action? Changed;
        /// <summary>
        /// Setting a session raises Changed, so anything subscribed can react to sign-in or
        /// sign-out.
        /// </summary>
        public Task SetAsync(PortalSession? session) { Current = session; Changed?.Invoke(); return Task.CompletedTask; }
    }

    /// <summary>Answers the documents list with one document and records what was asked.</summary>
    private sealed class Api : IPortalApi
    {
        public List<string> Calls { get; } = [];

        public Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default)
        {
            Calls.Add(url);
            object list = new List<PortalDocumentDto> { new(Guid.NewGuid(), "FV/1/2026", SalesDocumentType.Invoice, DateTimeOffset.UtcNow, 123m, "") };
            // The fixed list is boxed to object and cast to T, so the cast succeeds only for a T
            // the list converts to, such as List<PortalDocumentDto>.
            return Task.FromResult((T)list);
        }

        /// <summary>
        /// Any post or download throws with its url, failing the test if the page tries one.
        /// </summary>
        public Task PostAsync(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default) => throw new NotSupportedException(url);
        public Task<T> PostAsync<T>(string url, object? body = null, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default) => throw new NotSupportedException(url);
        public Task DownloadAsync(string url, string fileName, CancellationToken cancellationToken = default) => throw new NotSupportedException(url);
    }

    private sealed class PortalCultureStub : IPortalCulture
    {
        public string Language => "en";
        public CultureInfo Culture => CultureInfo.InvariantCulture;
        public Task SetAsync(string language) => Task.CompletedTask;
    }

    private sealed class KeyLocalizer : IStringLocalizer
    {
        /// <summary>
        /// Each key is returned as its own text, and any arguments are ignored.
        /// </summary>
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}
