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

namespace PrileNix.Client.Tests;

/// <summary>
/// A bUnit context with the shell's own services registered as 008's Program.cs registers them,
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
        services.AddSingleton<IStringLocalizer, KeyLocalizer>();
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
        services.AddFallbackServiceProvider(new Nothing());
    }

    // OperationsService only disposes asynchronously, so the container must be disposed that way.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    private sealed class KeyLocalizer : IStringLocalizer
    {
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    private sealed class Nothing : IServiceProvider
    {
        public object? GetService(Type type) => type.IsInterface && type.Namespace?.StartsWith("PrileNix.") == true
            ? DispatchProxy.Create(type, typeof(NothingProxy))
            : null;
    }

    /// <summary>Every call returns a default: a finished task, zero, false or null.</summary>
    public class NothingProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
            }
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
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
