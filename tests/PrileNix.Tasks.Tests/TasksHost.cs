/*
 * Hosts the Api test fixture with the tasks and notify-email plugins copied in, a one-second job
 * poll and an in-memory automation history, and gives tests helpers to sign in, create users,
 * post, read and wait. The constructor copies the plugin files before building the derived host,
 * so the plugins are on disk when the host starts. Every helper takes the HttpClient it acts
 * through, so each call runs with that client's bearer token. The wait helpers poll a list
 * endpoint every 250 ms for up to 60 seconds.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Api.Tests;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;

namespace PrileNix.Tasks.Tests;

/// <summary>
/// Past events of the test's own automation source <see cref="TasksHost.Source"/>. No plugin that
/// raises events (Sales, Mail, Inventory) loads beside Tasks yet, so the test stands in for one.
/// </summary>
public sealed class OrderHistory : IAutomationHistory
{
    /// <summary>
    /// Tests add events here after the host is built; the host reads this same instance through
    /// EventsAsync.
    /// </summary>
    public List<AutomationEvent> Events { get; } = [];

    public bool Supports(string source) => source == TasksHost.Source;

    /// <summary>
    /// Keeps only events of the asked source at or after since (inclusive) and yields them oldest
    /// first, whatever order they were added in.
    /// </summary>
    public IAsyncEnumerable<AutomationEvent> EventsAsync(string source, DateTimeOffset since, CancellationToken cancellationToken) =>
        Events.Where(e => e.Source == source && e.At >= since).OrderBy(e => e.At).ToAsyncEnumerable();
}

/// <summary>
/// The host of the Api tests' fixture with the plugins <c>tasks</c> and <c>notify-email</c> as the
/// build lays them out under plugins/, jobs polled every second, and <see cref="OrderHistory"/>.
/// </summary>
public sealed class TasksHost : IDisposable
{
    public const string Source = "test.order";

    private readonly HostFixture _fixture = new();

    public OrderHistory History { get; } = new();
    public WebApplicationFactory<Program> Host { get; }

    public TasksHost()
    {
        // Copies each plugin's tree from the repository under the fixture's plugin path with the
        // same relative layout; File.Copy does not overwrite, so that path must not already hold
        // these files.
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "tasks", "notify-email" })
        {
            var from = Path.Combine(Repo.Root, "plugins", id);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(plugins, id, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to);
            }
        }
        // The builder settings apply to the derived host only, so Host and not the fixture's own
        // host sees the one-second poll, the test source and History.
        Host = _fixture.Host.WithWebHostBuilder(builder => builder
            .UseSetting("Jobs:PollSeconds", "1")
            .ConfigureTestServices(services =>
            {
                services.AddAutomationSource(Source, "Test.Order", "subject", "customer");
                // The singleton is the History instance, not a new one, so events a test adds to
                // History.Events reach the host's automation code.
                services.AddSingleton<IAutomationHistory>(History);
            }));
    }

    public Task<HttpClient> AdminAsync() => SignInAsync("admin", "Admin-12345");

    /// <summary>
    /// Each call makes a new client, so clients signed in as different users keep separate
    /// Authorization headers; wrong credentials fail at EnsureSuccessStatusCode.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string userName, string password)
    {
        var client = Host.CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(userName, password), ApiJson.Options);
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.AccessToken);
        return client;
    }

    /// <summary>A new user with a role of its own holding <paramref name="permissions"/>, signed in.</summary>
    public async Task<(Guid Id, HttpClient Client)> UserAsync(string userName, params string[] permissions)
    {
        // Each user gets a role of its own named "<userName>-role", e.g. "clerk" gets
        // "clerk-role", and every user made here has the password Tasks-12345.
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        var id = await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Tasks-12345", Roles = [userName + "-role"],
        });
        return (id, await SignInAsync(userName, "Tasks-12345"));
    }

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body)
    {
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        // The assertion message carries the URL, the numeric status and the response body, so a
        // failed POST shows the server's answer.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
    }

    public static async Task<T> GetAsync<T>(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<T>(url, ApiJson.Options))!;

    /// <summary>Runs a job through <c>/api/admin/jobs/{key}/run</c> and waits until the run ends.</summary>
    public static async Task<JobRunDto> RunJobAsync(HttpClient admin, string key)
    {
        // The POST's CreatedResponse gives the id of the new run, which the loop then looks for in
        // the job's run list.
        var id = (await (await admin.PostAsync($"/api/admin/jobs/{key}/run", null)).Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
        // The deadline is checked before each poll and the 250 ms delay runs after it, so a run
        // that has already finished is returned on the first pass.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            // Single throws if the run is missing from the list or listed twice, so that case
            // fails at once instead of timing out.
            var run = (await GetAsync<List<JobRunDto>>(admin, $"/api/admin/jobs/{key}/runs")).Single(r => r.Id == id);
            if (run.FinishedAt is not null) return run;
        }
        throw new TimeoutException($"The job {key} did not finish.");
    }

    /// <summary>Waits until the caller's background operation ends.</summary>
    public static async Task<OperationDto> OperationAsync(HttpClient client, Guid id)
    {
        // Same polling as RunJobAsync, but it returns as soon as the operation's state is anything
        // other than Running, failed states included.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            var operation = (await GetAsync<List<OperationDto>>(client, "/api/operations")).Single(o => o.Id == id);
            if (operation.State != OperationState.Running) return operation;
        }
        throw new TimeoutException("The operation did not finish.");
    }

    /// <summary>The <c>code</c> of a problem answer; null for any other answer.</summary>
    public static async Task<string?> CodeAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync() is { Length: > 0 } body ? body : "{}").RootElement
            is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("code", out var code) ? code.GetString() : null;

    public void Dispose() => _fixture.Dispose();
}

/// <summary>
/// xUnit creates one TasksHost for all tests marked with this collection name and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class TasksCollection : ICollectionFixture<TasksHost>
{
    public const string Name = "tasks";
}
