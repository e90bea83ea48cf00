using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MimeKit;
using PrileNix.Api.Tests;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Operations;
using PrileNix.Mail.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Tests;

/// <summary>
/// The host of the Api tests' fixture with the plugins <c>mail</c>, the <c>sales</c> it depends on
/// (with <c>catalog</c>, <c>inventory</c>), <c>tasks</c> (which runs the mail rules) and <c>notify-email</c>
/// (whose settings the sync job reads), as the build
/// lays them out under plugins/, jobs polled every second. The mail servers are dovecot and postfix
/// on 127.0.0.1 as tools/mail.sh sets them up (the test command starts them).
/// </summary>
public sealed class MailHost : IDisposable
{
    public const string Anna = "anna@prilenix.test", Bob = "bob@prilenix.test";
    public static readonly Dictionary<string, string> Passwords = new() { [Anna] = "Anna-12345", [Bob] = "Bob-12345" };

    private readonly HostFixture _fixture = new();

    public WebApplicationFactory<Program> Host { get; }

    public MailHost()
    {
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "catalog", "inventory", "sales", "tasks", "notify-email", "mail" })
        {
            var from = Path.Combine(Repo.Root, "plugins", id);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(plugins, id, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to);
            }
        }
        Host = _fixture.Host.WithWebHostBuilder(builder => builder.UseSetting("Jobs:PollSeconds", "1"));
    }

    public Task<HttpClient> AdminAsync() => SignInAsync("admin", "Admin-12345");

    private readonly Dictionary<string, Guid> _accounts = [];

    /// <summary>The administrator's personal account for <paramref name="address"/>, added once for all tests.</summary>
    public async Task<Guid> AccountAsync(HttpClient admin, string address) =>
        _accounts.TryGetValue(address, out var id) ? id : _accounts[address] = await PostAsync(admin, "/api/mail/accounts", Account(address));

    public async Task<HttpClient> SignInAsync(string userName, string password)
    {
        var client = Host.CreateClient();
        var login = await SendAsync<LoginResponse>(client.PostAsJsonAsync("/api/auth/login", new LoginRequest(userName, password), ApiJson.Options));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return client;
    }

    /// <summary>A new user with a role of its own holding <paramref name="permissions"/>, signed in.</summary>
    public async Task<(Guid Id, HttpClient Client)> UserAsync(string userName, params string[] permissions)
    {
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        var id = await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Mail-12345", Roles = [userName + "-role"],
        });
        return (id, await SignInAsync(userName, "Mail-12345"));
    }

    private bool _paymentMethod;

    /// <summary>A customer of Sales (whose default payment method the scratch dictionaries get first).</summary>
    public async Task<Guid> CustomerAsync(HttpClient admin, string name, string? email = null)
    {
        if (!_paymentMethod)
            await SendAsync<object>(admin.PostAsJsonAsync("/api/admin/dictionaries/payment-methods", new SavePaymentMethodRequest
            {
                Code = "Transfer", Kind = PaymentKind.Transfer, Names = new() { ["pl"] = "Przelew", ["en"] = "Transfer" },
            }, ApiJson.Options));
        _paymentMethod = true;
        return await PostAsync(admin, "/api/sales/customers", new SaveCustomerRequest { Name = name, Email = email });
    }

    /// <summary>The settings of a personal account on the local dovecot/postfix for <paramref name="address"/>.</summary>
    public static SaveMailAccountRequest Account(string address, string? password = null) => new()
    {
        Kind = MailAccountKind.Personal, Name = address, Email = address, DisplayName = address.Split('@')[0],
        ImapHost = "127.0.0.1", ImapPort = 143, ImapSecurity = MailSecurity.None,
        SmtpHost = "127.0.0.1", SmtpPort = 587, SmtpSecurity = MailSecurity.None,
        UserName = address, Password = password ?? Passwords[address],
    };

    /// <summary>Syncs an account through <c>POST /api/mail/accounts/{id}/sync</c> and waits for the operation.</summary>
    public static async Task<OperationDto> SyncAsync(HttpClient client, Guid account)
    {
        var started = await SendAsync<OperationDto>(client.PostAsync($"/api/mail/accounts/{account}/sync", null));
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            var operation = (await GetAsync<List<OperationDto>>(client, "/api/operations")).Single(o => o.Id == started.Id);
            if (operation.State != OperationState.Running) return operation;
        }
        throw new TimeoutException("The mail sync did not finish.");
    }

    /// <summary>The messages of an account whose text holds <paramref name="search"/>, after syncing until <paramref name="count"/> are there.</summary>
    public static async Task<IReadOnlyList<MailMessageSummaryDto>> ArrivedAsync(HttpClient client, Guid account, string search, int count = 1)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(500))
        {
            Assert.Equal(OperationState.Done, (await SyncAsync(client, account)).State);
            var page = await SendAsync<MailPage>(client.PostAsJsonAsync("/api/mail/messages/query",
                new MailMessageQuery { AccountId = account, Search = search }, ApiJson.Options));
            if (page.Items.Count >= count || DateTime.UtcNow > until) return page.Items;
        }
    }

    /// <summary>Hands a message to postfix on port 25, as a stranger's mail server would.</summary>
    public static async Task DeliverAsync(MimeMessage message)
    {
        using var smtp = new SmtpClient();
        await smtp.ConnectAsync("127.0.0.1", 25, SecureSocketOptions.None);
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    /// <summary>Runs a job through <c>/api/admin/jobs/{key}/run</c> and waits until the run ends.</summary>
    public static async Task<JobRunDto> RunJobAsync(HttpClient admin, string key)
    {
        var id = (await SendAsync<CreatedResponse>(admin.PostAsync($"/api/admin/jobs/{key}/run", null))).Id;
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            var run = (await GetAsync<List<JobRunDto>>(admin, $"/api/admin/jobs/{key}/runs")).Single(r => r.Id == id);
            if (run.FinishedAt is not null) return run;
        }
        throw new TimeoutException($"The job {key} did not finish.");
    }

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body) =>
        (await SendAsync<CreatedResponse>(client.PostAsJsonAsync(url, body, ApiJson.Options))).Id;

    public static Task<T> GetAsync<T>(HttpClient client, string url) => SendAsync<T>(client.GetAsync(url));

    /// <summary>Asserts a success answer (with its body in the message) and reads its body.</summary>
    public static async Task<T> SendAsync<T>(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {body}");
        return JsonSerializer.Deserialize<T>(body is { Length: > 0 } ? body : "null", ApiJson.Options)!;
    }

    /// <summary>The status and <c>code</c> of a refused answer.</summary>
    public static async Task<(int Status, string? Code)> RefusedAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        var code = body.StartsWith('{') && JsonDocument.Parse(body).RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
        return ((int)response.StatusCode, code);
    }

    public void Dispose() => _fixture.Dispose();
}

[CollectionDefinition(Name)]
public sealed class MailCollection : ICollectionFixture<MailHost>
{
    public const string Name = "mail";
}
