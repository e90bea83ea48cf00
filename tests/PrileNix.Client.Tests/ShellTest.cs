using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Tests;

namespace PrileNix.Client.Tests;

/// <summary>
/// A bUnit context with the shell's own services registered as PrileNix.Client's Program.cs registers them,
/// over an HttpClient whose server is <see cref="FakeApi"/>. Texts show as their keys; any other
/// PrileNix interface gets a double whose calls return defaults.
/// </summary>
public abstract class ShellTest : BunitContext, IAsyncLifetime
{
    protected FakeApi Server { get; } = new();

    protected ShellTest()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var services = Services;
        services.AddSingleton(new HttpClient(Server) { BaseAddress = new Uri("http://localhost/") });
        services.AddSingleton(new AppVersion("1.0.0"));
        services.AddSingleton(BrandInfo.Find(""));
        services.AddSingleton<IStringLocalizer, ClientTest.KeyLocalizer>();
        services.AddAuthorizationCore();
        services.AddSingleton<AppAuthenticationStateProvider>();
        services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<AppAuthenticationStateProvider>());
        services.AddCascadingAuthenticationState();
        services.AddSingleton<AuthService>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
        services.AddSingleton<CultureService>();
        services.AddSingleton<ICultureService>(sp => sp.GetRequiredService<CultureService>());
        services.AddSingleton<INotifier, Notifier>();
        services.AddSingleton<IRealtimeConnections, RealtimeConnections>();
        services.AddSingleton<IUiState, UiStateService>();
        services.AddSingleton<OperationsService>();
        services.AddSingleton<MenuBadgeService>();
        services.AddSingleton<ChangelogNotice>();
        services.AddFallbackServiceProvider(new ClientTest.Nothing());
    }

    // OperationsService only disposes asynchronously, so the container must be disposed that way.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

}

/// <summary>Answers "METHOD path" routes with a status and JSON, keeps every request with its body; 404 elsewhere.</summary>
public sealed class FakeApi : HttpMessageHandler
{
    private readonly Dictionary<string, (HttpStatusCode Status, object Body)> _routes = [];
    public List<(string Route, string? Body)> Requests { get; } = [];

    public void On(string route, object body, HttpStatusCode status = HttpStatusCode.OK) => _routes[route] = (status, body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var route = request.Method + " " + request.RequestUri!.PathAndQuery.TrimStart('/');
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((route, body));
        return _routes.TryGetValue(route, out var reply)
            ? new HttpResponseMessage(reply.Status) { Content = JsonContent.Create(reply.Body, reply.Body.GetType(), options: ApiJson.Options) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
