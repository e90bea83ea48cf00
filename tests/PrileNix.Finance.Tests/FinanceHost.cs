/*
 * Starts one API host for the Finance tests and prepares a company in it. The constructor copies
 * the catalog, inventory, sales and finance plugin folders (plus any extra ids) into the fixture's
 * plugin path and starts the host with jobs polling every second. Then, signed in as admin, it
 * fills the empty dictionaries, runs the first company setup, adds a category, reads the first
 * shop point and assigns the admin to it. PointOfSaleId and CategoryId are set only after that,
 * and the instance helpers depend on them. FinanceCollection shares one instance across its test
 * classes, so data one test creates stays visible to the others.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using PrileNix.Api.Tests;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Jobs;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Tests;

/// <summary>
/// The host of the Api tests' fixture with the plugins <c>catalog</c>, <c>inventory</c>, <c>sales</c>
/// and <c>finance</c> (and whatever <paramref name="more"/> names) as the build lays them out under
/// plugins/, the company set up with its shop point and warehouse, and helpers that act as a user.
/// </summary>
public class FinanceHost : IDisposable
{
    /// <summary>
    /// Per-host fixture supplying the installation settings and the base host; Dispose releases it.
    /// </summary>
    private readonly HostFixture _fixture = new();
    /// <summary>
    /// Shared counter for CustomerAsync and ServiceAsync, so names and codes stay unique within one
    /// host: a first customer gets "Klient 1", and a service made next gets code USL2.
    /// </summary>
    private int _serial;
    /// <summary>
    /// Null until RegistersAsync first runs; afterwards it holds the ids that every later call
    /// returns.
    /// </summary>
    private (Guid Cash, Guid Bank)? _registers;

    /// <summary>The company's bank account (first setup).</summary>
    public const string BankAccount = "61109010140000071219812874";

    /// <summary>
    /// The fixture's host with this class's settings; every client, including the admin's, is
    /// created from it.
    /// </summary>
    public WebApplicationFactory<Program> Host { get; }
    public Guid PointOfSaleId { get; }
    public Guid CategoryId { get; }

    /// <summary>
    /// No extra plugins and no extra settings.
    /// </summary>
    public FinanceHost() : this([], new Dictionary<string, string?>()) { }

    /// <summary>
    /// Subclasses pass extra plugin ids in more and extra configuration in settings; WhiteListHost
    /// uses this to point Finance:WhiteListUrl at its own process.
    /// </summary>
    protected FinanceHost(string[] more, IReadOnlyDictionary<string, string?> settings)
    {
        // Destination root for the copies; each plugin lands in its own folder under it.
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "catalog", "inventory", "sales", "finance" }.Concat(more))
        {
            // Source folder as the build lays it out under the repository's plugins directory.
            var from = Path.Combine(Repo.Root, "plugins", id);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's subfolder layout relative to the plugin folder.
                var to = Path.Combine(plugins, id, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // File.Copy without overwrite throws if the target exists, so an id repeated in
                // more, or a path already holding the file, fails here.
                File.Copy(file, to);
            }
        }
        // The copies come first because the server starts when the first client is created, in
        // AdminAsync below.
        Host = _fixture.Host.WithWebHostBuilder(builder =>
        {
            // A one-second poll lets runs queued through RunJobAsync be picked up well within its
            // 60-second wait.
            builder.UseSetting("Jobs:PollSeconds", "1");
            foreach (var (key, value) in settings) builder.UseSetting(key, value);
        });
        // A constructor cannot await, so each call here blocks with GetAwaiter().GetResult(),
        // which rethrows the original exception rather than an AggregateException.
        var admin = AdminAsync().GetAwaiter().GetResult();
        // A new company's dictionaries start empty: the payment methods, the VAT rate, the currency and the unit the tests use.
        foreach (var (code, kind) in new[] { ("Cash", PaymentKind.Cash), ("Card", PaymentKind.Card), ("Transfer", PaymentKind.Transfer) })
            OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/payment-methods", new SavePaymentMethodRequest { Code = code, Kind = kind, Names = new() { ["pl"] = code } }, ApiJson.Options)).GetAwaiter().GetResult();
        // Code "23" at rate 23 matches the VatRate of 23 that ServiceAsync and SellAsync send.
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/vat-rates", new SaveVatRateRequest { Code = "23", Rate = 23m, Names = new() { ["pl"] = "23%" } }, ApiJson.Options)).GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/currencies", new SaveCurrencyRequest { Code = "PLN", Names = new() { ["pl"] = "złoty" } }, ApiJson.Options)).GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/units", new SaveUnitRequest { Code = "pcs", Names = new() { ["pl"] = "szt." } }, ApiJson.Options)).GetAwaiter().GetResult();
        // The default bank account here is BankAccount, which RegistersAsync later uses for the
        // bank register, so the two must stay equal.
        var setup = admin.PostAsJsonAsync("/api/sales/setup", new FirstSetupRequest
        {
            Name = "Firma Testowa", TaxId = "5260250274", City = "Warszawa",
            BankAccounts = [new FirstSetupBankAccount { Number = BankAccount, Name = "Rachunek główny", IsDefault = true }],
        }, ApiJson.Options).GetAwaiter().GetResult();
        // Checked directly so a failed setup reports the response body.
        Assert.True(setup.IsSuccessStatusCode, setup.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // Every service made by ServiceAsync is placed in this category.
        CategoryId = PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Usługi" }).GetAwaiter().GetResult();
        // Takes the first listed point; First throws if the setup left none.
        PointOfSaleId = GetAsync<List<JsonElement>>(admin, "/api/sales/points-of-sale").GetAwaiter().GetResult()
            .Select(p => p.GetProperty("id").GetGuid()).First();
        // The admin's own id, read from /api/auth/me, is assigned to the shop point so the admin
        // can issue documents there, as UserAsync does for new users.
        AssignAsync(admin, GetAsync<JsonElement>(admin, "/api/auth/me").GetAwaiter().GetResult().GetProperty("id").GetGuid()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Signs in again on every call and returns a new client each time.
    /// </summary>
    public Task<HttpClient> AdminAsync() => SignInAsync("admin", "Admin-12345");

    /// <summary>
    /// Each client carries its own bearer token; a failed login throws from EnsureSuccessStatusCode
    /// before any header is set.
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
    public async Task<HttpClient> UserAsync(string userName, params string[] permissions)
    {
        // The role is named after the user and created first, because the user request refers to
        // it by that name; the user is assigned the shop point before signing in.
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        var id = await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Finance-12345", Roles = [userName + "-role"],
        });
        await AssignAsync(admin, id);
        return await SignInAsync(userName, "Finance-12345");
    }

    /// <summary>Gives the user the shop point, where documents are issued.</summary>
    public Task AssignAsync(HttpClient admin, Guid userId) =>
        OkAsync(admin.PutAsJsonAsync($"/api/sales/points-of-sale/of-user/{userId}", new SaveUserPointsOfSaleRequest { PointIds = [PointOfSaleId] }, ApiJson.Options));

    /// <summary>The shop point's cash register and a bank register of the company's account, each with an open report; made once.</summary>
    public async Task<(Guid Cash, Guid Bank)> RegistersAsync(HttpClient admin)
    {
        // Any later call returns the cached pair, whichever admin client it is given.
        if (_registers is { } made) return made;
        // The cash register is tied to the shop point; the bank register is tied to the account
        // registered in the first setup.
        var cash = await PostAsync(admin, "/api/finance/registers", new SaveRegisterRequest { Code = "KASA", Name = "Kasa sklepu", Type = RegisterType.Cash, PointOfSaleId = PointOfSaleId });
        var bank = await PostAsync(admin, "/api/finance/registers", new SaveRegisterRequest { Code = "BANK", Name = "Bank", Type = RegisterType.Bank, BankAccountNumber = BankAccount });
        // Each register gets a report opened with a zero opening balance, which the cash payments
        // in OrderPaymentTests use.
        foreach (var id in new[] { cash, bank })
            await PostAsync(admin, $"/api/finance/cash/registers/{id}/reports", new OpenReportRequest { OpeningBalance = 0m });
        // Stores the pair in the cache and returns it in the same step.
        return (_registers = (cash, bank)).Value;
    }

    /// <summary>A customer (buyer and supplier) of its own.</summary>
    public Task<Guid> CustomerAsync(HttpClient admin, string? taxId = null) =>
        PostAsync(admin, "/api/sales/customers", new SaveCustomerRequest
        {
            Name = $"Klient {Interlocked.Increment(ref _serial)}", TaxId = taxId, City = "Kraków", IsSupplier = true,
        });

    /// <summary>A service (no stock) at the net price given, 23% VAT.</summary>
    public Task<Guid> ServiceAsync(HttpClient admin, decimal netPrice) =>
        PostAsync(admin, "/api/catalog/products", new SaveProductRequest
        {
            Code = $"USL{Interlocked.Increment(ref _serial)}", Name = "Usługa", Kind = ProductKind.Service, CategoryIds = [CategoryId], NetPrice = netPrice, VatRate = 23m,
        });

    /// <summary>A document of one service line issued at the counter of the shop point.</summary>
    public async Task<Guid> SellAsync(HttpClient admin, Guid? customerId, decimal netPrice,
        SalesDocumentType type = SalesDocumentType.Invoice, string? paymentMethod = "Transfer", decimal? paid = null)
    {
        // Each sale makes a new service at the given price; with quantity 1 and 23% VAT, a net
        // price of 100 gives a gross total of 123.
        var product = await ServiceAsync(admin, netPrice);
        return await PostAsync(admin, "/api/sales/documents", new DirectSaleRequest
        {
            Type = type, CustomerId = customerId, PointOfSaleId = PointOfSaleId, PaymentMethod = paymentMethod, PaidAmount = paid,
            Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = 1, NetPrice = netPrice, VatRate = 23m }],
        });
    }

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body)
    {
        // On failure, the message holds the URL, the numeric status and the body; on success it
        // reads the new object's Id from the response.
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
    }

    /// <summary>POSTs, asserts success and reads the answer as <typeparamref name="TAnswer"/>.</summary>
    public static async Task<TAnswer> PostAsync<T, TAnswer>(HttpClient client, string url, T body)
    {
        // Same check as the overload above, but the whole body is read as TAnswer instead of a
        // created id.
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<TAnswer>(ApiJson.Options))!;
    }

    /// <summary>
    /// Asserts success the same way before reading the body as T.
    /// </summary>
    public static async Task<T> GetAsync<T>(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options))!;
    }

    /// <summary>Asserts a success answer of a call whose body does not matter.</summary>
    public static async Task OkAsync(Task<HttpResponseMessage> call)
    {
        // Takes the call's task unawaited, so a caller passes the request expression itself; the
        // message names the request URI.
        var response = await call;
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>Runs a job through <c>/api/admin/jobs/{key}/run</c> and waits until the run ends.</summary>
    public static async Task<JobRunDto> RunJobAsync(HttpClient admin, string key)
    {
        // Queues the run and reads its id from the response body.
        var id = (await (await admin.PostAsync($"/api/admin/jobs/{key}/run", null)).Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
        // Polls every 250 ms for up to 60 seconds; the delay sits in the loop's step, so the first
        // check runs at once.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            // Single throws if the run is missing from the list or listed twice.
            var run = (await GetAsync<List<JobRunDto>>(admin, $"/api/admin/jobs/{key}/runs")).Single(r => r.Id == id);
            if (run.FinishedAt is not null) return run;
        }
        // Reached only when 60 seconds pass without the run showing a finish time.
        throw new TimeoutException($"The job {key} did not finish.");
    }

    /// <summary>The status and the <c>code</c> of a problem answer (null code for any other answer).</summary>
    public static async Task<(int Status, string? Code)> RefusalAsync(Task<HttpResponseMessage> call)
    {
        // Asserts nothing about the status, so callers compare the pair themselves.
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // The body is parsed only when it starts with '{': a 422 with
        // {"code":"advance_invoice_exists"} gives (422, "advance_invoice_exists"), and an empty
        // 404 body gives (404, null).
        var code = body.StartsWith('{') && JsonDocument.Parse(body).RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
        return ((int)response.StatusCode, code);
    }

    /// <summary>
    /// Virtual so a subclass can add its own cleanup.
    /// </summary>
    public virtual void Dispose() => _fixture.Dispose();
}

/// <summary>
/// xUnit creates one FinanceHost for every class in this collection, runs those classes one after
/// another and disposes the host at the end.
/// </summary>
[CollectionDefinition(Name)]
public sealed class FinanceCollection : ICollectionFixture<FinanceHost>
{
    public const string Name = "finance";
}
