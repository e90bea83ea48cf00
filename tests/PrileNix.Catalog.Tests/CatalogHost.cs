using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using PrileNix.Api.Tests;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;

namespace PrileNix.Catalog.Tests;

/// <summary>The host of the Api tests' fixture with the plugin <c>catalog</c> as the build lays it out under plugins/.</summary>
public sealed class CatalogHost : IDisposable
{
    private readonly HostFixture _fixture = new();

    public WebApplicationFactory<Program> Host => _fixture.Host;

    public CatalogHost()
    {
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        var from = Path.Combine(Repo.Root, "plugins", "catalog");
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(plugins, "catalog", Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // A new company's dictionaries start empty: the VAT rate and the unit the products use.
        var admin = AdminAsync().GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/vat-rates", new SaveVatRateRequest { Code = "23", Rate = 23m, Names = new() { ["pl"] = "23%" } }, ApiJson.Options)).GetAwaiter().GetResult();
        OkAsync(admin.PostAsJsonAsync("/api/admin/dictionaries/units", new SaveUnitRequest { Code = "pcs", Names = new() { ["pl"] = "szt." } }, ApiJson.Options)).GetAwaiter().GetResult();
    }

    public Task<HttpClient> AdminAsync() => _fixture.AdminAsync();

    /// <summary>A new user with a role of its own holding <paramref name="permissions"/>, signed in.</summary>
    public async Task<HttpClient> UserAsync(string userName, params string[] permissions)
    {
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Catalog-12345", Roles = [userName + "-role"],
        });
        return await _fixture.Host.SignInAsync(userName, "Catalog-12345");
    }

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body)
    {
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
    }

    public static async Task<T> GetAsync<T>(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<T>(url, ApiJson.Options))!;

    /// <summary>Asserts a success answer of the request.</summary>
    public static async Task OkAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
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

    public void Dispose() => _fixture.Dispose();
}

[CollectionDefinition(Name)]
public sealed class CatalogCollection : ICollectionFixture<CatalogHost>
{
    public const string Name = "catalog";
}
