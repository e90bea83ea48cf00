/*
 * Builds the bUnit base shared by the component tests. It sets loose JS interop, a localizer that
 * returns each key as its text, and an IApiClient that sends JSON through an HttpClient whose
 * handler is a FakeServer. It also registers the real work context and navigation trail. Any other
 * interface from a PrileNix namespace comes from a fallback provider that builds a DispatchProxy,
 * and that proxy answers every call with a default. FakeServer records each request before looking
 * up its route, so tests can inspect bodies even for routes that got a 404.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Navigation;

namespace PrileNix.Contracts.Client.Tests;

/// <summary>
/// A bUnit context with the shell services the PrileNix.Contracts.Client components inject: the API over a fake server,
/// a localizer that shows keys, the real work context and navigation trail, and for any other
/// PrileNix interface (notifier, culture, themes, UI state ...) a double that does nothing.
/// </summary>
public abstract class ClientTest : BunitContext
{
    /// <summary>
    /// Created before the constructor body runs, so the HttpClient can be built over it. Tests add
    /// routes afterwards, which works because routes are looked up per request.
    /// </summary>
    protected FakeServer Server { get; } = new();

    protected ClientTest()
    {
        // In loose mode, JS calls that no test has set up return defaults instead of throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IStringLocalizer, KeyLocalizer>();
        Services.AddSingleton<IApiClient>(new HttpApiClient(new HttpClient(Server) { BaseAddress = new Uri("http://localhost/") }));
        Services.AddSingleton<IWorkContext, WorkContext>();
        Services.AddSingleton<INavigationTrail, NavigationTrail>();
        // Consulted only for services the container has no registration for.
        Services.AddFallbackServiceProvider(new Nothing());
    }

    public sealed class KeyLocalizer : IStringLocalizer
    {
        /// <summary>
        /// Both indexers return the name as the text and ignore any arguments, so formatted texts
        /// also render as the bare key.
        /// </summary>
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    /// <summary>What PrileNix.Client's ApiClient does, without tokens: JSON both ways, a failure as ApiException.</summary>
    private sealed class HttpApiClient(HttpClient http) : IApiClient
    {
        /// <summary>
        /// Every method except GetBytesAsync awaits the HTTP call and hands the response to
        /// ReadAsync, so a non-success status becomes an ApiException.
        /// </summary>
        public async Task<T> GetAsync<T>(string url, CancellationToken ct = default) => await ReadAsync<T>(await http.GetAsync(url, ct));
        public async Task<T> PostAsync<T>(string url, object? body = null, CancellationToken ct = default) => await ReadAsync<T>(await http.PostAsJsonAsync(url, body, ApiJson.Options, ct));
        public async Task PostAsync(string url, object? body = null, CancellationToken ct = default) => await ReadAsync<object?>(await http.PostAsJsonAsync(url, body, ApiJson.Options, ct));
        public async Task PutAsync(string url, object body, CancellationToken ct = default) => await ReadAsync<object?>(await http.PutAsJsonAsync(url, body, ApiJson.Options, ct));
        public async Task DeleteAsync(string url, CancellationToken ct = default) => await ReadAsync<object?>(await http.DeleteAsync(url, ct));
        /// <summary>
        /// Does not go through ReadAsync, so a failing status surfaces as HttpClient's own
        /// exception rather than as an ApiException.
        /// </summary>
        public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) => http.GetByteArrayAsync(url, ct);

        /// <summary>
        /// Example: a 404 response becomes an ApiError with code http_404, the reason phrase as its
        /// message and status 404. A missing reason phrase becomes an empty string.
        /// </summary>
        private static async Task<T> ReadAsync<T>(HttpResponseMessage response) => response.IsSuccessStatusCode
            ? (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options))!
            : throw new ApiException(new ApiError("http_" + (int)response.StatusCode, response.ReasonPhrase ?? "", (int)response.StatusCode));
    }

    public sealed class Nothing : IServiceProvider
    {
        /// <summary>
        /// Only interfaces whose namespace starts with PrileNix. get a proxy. Classes and other
        /// interfaces get null, which leaves them unresolved. Each request builds a new proxy.
        /// </summary>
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
            // Task<T> is known only at run time, so Task.FromResult<T> is built by reflection. For
            // example, Task<int> yields a finished task holding 0, and Task<string> one holding
            // null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
            }
            // Value types get a zeroed instance, such as false for bool. Void and reference types
            // get null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}

/// <summary>Answers "METHOD path" routes with JSON and keeps every request with its body.</summary>
public sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Each route maps to a function of the raw request body, so a reply can depend on what was
    /// sent. On replaces any earlier reply for the same route.
    /// </summary>
    private readonly Dictionary<string, Func<string?, object>> _routes = [];
    public List<(string Route, string? Body)> Requests { get; } = [];

    public void On(string route, Func<string?, object> reply) => _routes[route] = reply;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The key is the method plus the path and query without the leading slash, so a GET to
        // /api/lists/docs/schema becomes "GET api/lists/docs/schema". Any query string has to
        // match exactly.
        var route = request.Method + " " + request.RequestUri!.PathAndQuery.TrimStart('/');
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // Locked because requests can arrive from several tasks at once.
        lock (Requests) Requests.Add((route, body));
        if (!_routes.TryGetValue(route, out var reply)) return new HttpResponseMessage(HttpStatusCode.NotFound);
        var value = reply(body);
        // Serialized with the value's runtime type, so anonymous objects keep all their
        // properties.
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(value, value.GetType(), options: ApiJson.Options) };
    }
}
