using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using PrileNix.Api.Tests;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Jobs;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Tests;

/// <summary>
/// The host of the Api tests' fixture with the plugins <c>catalog</c> and <c>inventory</c> as the
/// build lays them out under plugins/, jobs polled every second, and helpers that act as a user.
/// </summary>
public sealed class InventoryHost : IDisposable
{
    private readonly HostFixture _fixture = new();
    private Guid? _category;

    public WebApplicationFactory<Program> Host { get; }

    public InventoryHost()
    {
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "catalog", "inventory" })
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
        // A new company's dictionaries start empty: the VAT rate and the units the products use.
        var admin = AdminAsync().GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/vat-rates", new SaveVatRateRequest { Code = "23", Rate = 23m, Names = new() { ["pl"] = "23%" } }, ApiJson.Options)).GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/units", new SaveUnitRequest { Code = "pcs", Names = new() { ["pl"] = "szt." } }, ApiJson.Options)).GetAwaiter().GetResult();
    }

    public Task<HttpClient> AdminAsync() => SignInAsync("admin", "Admin-12345");

    public async Task<HttpClient> SignInAsync(string userName, string password)
    {
        var client = Host.CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(userName, password), ApiJson.Options);
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options);
        client.DefaultRequestHeaders.Authorization = new("Bearer", login!.AccessToken);
        return client;
    }

    /// <summary>A new user with a role of its own holding <paramref name="permissions"/>, signed in.</summary>
    public async Task<HttpClient> UserAsync(string userName, params string[] permissions)
    {
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Inventory-12345", Roles = [userName + "-role"],
        });
        return await SignInAsync(userName, "Inventory-12345");
    }

    /// <summary>A new active warehouse of the code given.</summary>
    public async Task<Guid> WarehouseAsync(string code) =>
        await PostAsync(await AdminAsync(), "/api/inventory/warehouses", new SaveWarehouseRequest { Code = code, Name = "Warehouse " + code, UseCompanyAddress = true });

    /// <summary>A new product of the catalog (goods unless said otherwise), with the barcodes given.</summary>
    public async Task<Guid> ProductAsync(string code, ProductKind kind = ProductKind.Goods, params BarcodeDto[] barcodes)
    {
        var admin = await AdminAsync();
        _category ??= await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Goods" });
        return await PostAsync(admin, "/api/catalog/products", new SaveProductRequest
        {
            Code = code, Name = "Product " + code, NetPrice = 10m, Kind = kind, CategoryIds = [_category.Value], Barcodes = [.. barcodes],
        });
    }

    /// <summary>Posts a movement of one line and returns its id.</summary>
    public static Task<Guid> MoveAsync(HttpClient client, StockMovementType type, Guid? source, Guid? target, Guid product, decimal quantity, decimal? price = null, bool post = true) =>
        PostAsync(client, "/api/inventory/movements", new CreateStockMovementRequest
        {
            Type = type, SourceWarehouseId = source, TargetWarehouseId = target, Post = post,
            Lines = [new StockMovementLineRequest { ProductId = product, Quantity = quantity, UnitPrice = price }],
        });

    /// <summary>The stock level of a product in a warehouse (zeros where none).</summary>
    public static async Task<(decimal OnHand, decimal Reserved, decimal Available)> StockAsync(HttpClient client, Guid warehouse, Guid product) =>
        (await GetAsync<List<StockLevelDto>>(client, $"/api/inventory/stock?warehouseId={warehouse}")).FirstOrDefault(l => l.ProductId == product)
            is { } l ? (l.OnHand, l.Reserved, l.Available) : (0, 0, 0);

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body)
    {
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
    }

    public static async Task<T> GetAsync<T>(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<T>(url, ApiJson.Options))!;

    /// <summary>Asserts a success answer and returns it.</summary>
    public static async Task<HttpResponseMessage> OkAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
    }

    /// <summary>The status and the <c>code</c> of a problem answer (null for any other answer).</summary>
    public static async Task<(int Status, string? Code)> ProblemAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        var root = JsonDocument.Parse(body.Length > 0 ? body : "{}").RootElement;
        return ((int)response.StatusCode,
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out var code) ? code.GetString() : null);
    }

    /// <summary>Runs a job through <c>/api/admin/jobs/{key}/run</c> and waits until the run ends.</summary>
    public static async Task<JobRunDto> RunJobAsync(HttpClient admin, string key)
    {
        var id = (await (await admin.PostAsync($"/api/admin/jobs/{key}/run", null)).Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(250))
        {
            var run = (await GetAsync<List<JobRunDto>>(admin, $"/api/admin/jobs/{key}/runs")).Single(r => r.Id == id);
            if (run.FinishedAt is not null) return run;
        }
        throw new TimeoutException($"The job {key} did not finish.");
    }

    public void Dispose() => _fixture.Dispose();
}

[CollectionDefinition(Name)]
public sealed class InventoryCollection : ICollectionFixture<InventoryHost>
{
    public const string Name = "inventory";
}
