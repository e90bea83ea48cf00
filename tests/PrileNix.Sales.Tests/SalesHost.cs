/*
 * Builds the shared host for the sales test collection. The constructor copies three plugin
 * folders into the fixture's plugin path. InitializeAsync then signs in the administrator, fills
 * the dictionaries, runs the first company setup and binds the administrator to its point of sale.
 * Tests read the resulting ids and admin client through properties, and helpers create users,
 * products and customers with that client. The static Send, Ok and Refused helpers await an HTTP
 * call, assert success or failure with the body in the message, and read the body with the API's
 * JSON options.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using PrileNix.Api.Tests;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Tests;

/// <summary>
/// The host of the Api tests' fixture with the plugins <c>catalog</c>, <c>inventory</c> and
/// <c>sales</c> as the build lays them out under plugins/, the company set up through
/// <c>/api/sales/setup</c> (its point of sale and warehouse).
/// </summary>
public sealed class SalesHost : IAsyncLifetime
{
    /// <summary>
    /// Owns the web host and installation for the whole collection; DisposeAsync releases it.
    /// </summary>
    private readonly HostFixture _fixture = new();

    public WebApplicationFactory<Program> Host => _fixture.Host;
    public string Company => _fixture.Installation.Company;
    /// <summary>
    /// Stays null until InitializeAsync has signed in, so nothing may use it before xUnit has
    /// initialized the fixture.
    /// </summary>
    public HttpClient Admin { get; private set; } = null!;
    public Guid PointOfSaleId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid CategoryId { get; private set; }
    public Guid AdminId { get; private set; }

    /// <summary>
    /// Copies every file of plugins/catalog, plugins/inventory and plugins/sales from the
    /// repository to the same relative path under the installation's plugin folder.
    /// </summary>
    public SalesHost()
    {
        // The ! only silences the null warning; a missing Plugins:Path setting leaves a null path,
        // and Path.Combine then throws.
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "catalog", "inventory", "sales" })
        {
            var from = Path.Combine(Repo.Root, "plugins", id);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(plugins, id, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // File.Copy without overwrite throws if the file already exists, so the target
                // plugin folder must start without these files.
                File.Copy(file, to);
            }
        }
    }

    public async Task InitializeAsync()
    {
        Admin = await SignInAsync("admin", "Admin-12345");
        // A scratch database starts with empty dictionaries: the unit, rate, currency and payment methods the tests use.
        await OkAsync(Admin.PostAsJsonAsync("/api/admin/dictionaries/units", new SaveUnitRequest { Code = "pcs", Names = Name("pcs") }, ApiJson.Options));
        // VAT code 23 is the one ProductAsync and the tests' invoice lines use.
        await OkAsync(Admin.PostAsJsonAsync("/api/admin/dictionaries/vat-rates", new SaveVatRateRequest { Code = "23", Rate = 23, Names = Name("23%") }, ApiJson.Options));
        await OkAsync(Admin.PostAsJsonAsync("/api/admin/dictionaries/currencies", new SaveCurrencyRequest { Code = "PLN", IsBase = true, Names = Name("złoty") }, ApiJson.Options));
        foreach (var (code, kind) in new[] { ("Cash", PaymentKind.Cash), ("Card", PaymentKind.Card), ("Transfer", PaymentKind.Transfer) })
            await OkAsync(Admin.PostAsJsonAsync("/api/admin/dictionaries/payment-methods", new SavePaymentMethodRequest { Code = code, Kind = kind, Names = Name(code) }, ApiJson.Options));
        // The setup returns nullable ids; .Value throws if it made no point of sale or warehouse.
        var setup = await SendAsync<FirstSetupResultDto>(Admin.PostAsJsonAsync("/api/sales/setup", new FirstSetupRequest
        {
            Name = "Test Sp. z o.o.", TaxId = "5252248481", Street = "Prosta 1", PostalCode = "00-001", City = "Warszawa",
        }, ApiJson.Options));
        (PointOfSaleId, WarehouseId) = (setup.PointOfSaleId!.Value, setup.WarehouseId!.Value);
        // The administrator works at the setup's point, which makes its warehouse theirs.
        AdminId = (await GetAsync<UserInfo>(Admin, "/api/auth/me")).Id;
        // Gives the administrator the setup's point of sale as the only and default one.
        await OkAsync(Admin.PutAsJsonAsync($"/api/sales/points-of-sale/of-user/{AdminId}",
            new SaveUserPointsOfSaleRequest { PointIds = [PointOfSaleId], DefaultId = PointOfSaleId }, ApiJson.Options));
        // Every product made by ProductAsync is put in this category, so it must exist before the
        // first product.
        CategoryId = await PostAsync(Admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Goods" });
    }

    /// <summary>
    /// Uses the same text for both languages, keyed "pl" and "en".
    /// </summary>
    private static Dictionary<string, string> Name(string name) => new() { ["pl"] = name, ["en"] = name };

    /// <summary>
    /// Each sign-in gets its own client, so one user's bearer token never lands on another user's
    /// requests.
    /// </summary>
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
        (await Admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        // The role is named after the user, so each user name yields one role and one user with
        // the password used to sign in below.
        var id = await PostAsync(Admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Sales-12345", Roles = [userName + "-role"],
        });
        return (id, await SignInAsync(userName, "Sales-12345"));
    }

    /// <summary>A goods product in the catalog with <paramref name="stock"/> received into the setup's warehouse.</summary>
    public async Task<Guid> ProductAsync(string code, decimal netPrice, decimal stock = 0)
    {
        // VAT code and category come from InitializeAsync.
        var id = await PostAsync(Admin, "/api/catalog/products", new SaveProductRequest { Code = code, Name = "Product " + code, NetPrice = netPrice, VatCode = "23", CategoryIds = [CategoryId] });
        // With a positive stock, a receipt brings it into the setup's warehouse at half the net
        // price: netPrice 100 and stock 5 give five units at 50.
        if (stock > 0)
            await PostAsync(Admin, "/api/inventory/movements", new CreateStockMovementRequest
            {
                Type = StockMovementType.Receipt, TargetWarehouseId = WarehouseId,
                Lines = [new StockMovementLineRequest { ProductId = id, Quantity = stock, UnitPrice = netPrice / 2 }],
            });
        return id;
    }

    /// <summary>A company customer (an invoice needs a tax id) with the given e-mail.</summary>
    public Task<Guid> CustomerAsync(string name, string? email = null) =>
        PostAsync(Admin, "/api/sales/customers", new SaveCustomerRequest
        {
            Name = name, TaxId = "7740001454", Email = email, Street = "Długa 2", PostalCode = "80-001", City = "Gdańsk",
        });

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body) =>
        (await SendAsync<CreatedResponse>(client.PostAsJsonAsync(url, body, ApiJson.Options))).Id;

    public static async Task<T> GetAsync<T>(HttpClient client, string url) => await SendAsync<T>(client.GetAsync(url));

    /// <summary>Asserts a success answer (with its body in the message) and reads its body.</summary>
    public static async Task<T> SendAsync<T>(Task<HttpResponseMessage> request)
    {
        // The body is read as a string first, so it can go into the failure message and then be
        // parsed.
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {body}");
        // The ! only silences the null warning; a body of JSON null gives null here.
        return JsonSerializer.Deserialize<T>(body, ApiJson.Options)!;
    }

    /// <summary>Asserts a success answer (with its body in the message).</summary>
    public static async Task OkAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>The status and the <c>code</c> of a refused answer.</summary>
    public static async Task<(int Status, string? Code)> RefusedAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.False(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri} passed: {body}");
        // A code is read only from a non-empty body whose root is a JSON object with a "code"
        // property. For {"code":"portal_code_invalid"} that value is returned, and an empty body
        // gives null. A non-empty body that is not JSON makes JsonDocument.Parse throw.
        var code = body.Length > 0 && JsonDocument.Parse(body).RootElement is { ValueKind: JsonValueKind.Object } root
            && root.TryGetProperty("code", out var c) ? c.GetString() : null;
        return ((int)response.StatusCode, code);
    }

    /// <summary>
    /// Disposing the fixture stops the host and frees the installation.
    /// </summary>
    public Task DisposeAsync()
    {
        _fixture.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit makes one SalesHost for every test class marked with this collection name and does not run
/// those classes in parallel with each other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SalesCollection : ICollectionFixture<SalesHost>
{
    public const string Name = "sales";
}
