/*
 * Starts the shared host for the KSeF tests and gives them HTTP helpers. The constructor copies
 * the plugin folders and points the KSeF settings at a local server. xUnit then calls
 * InitializeAsync once per collection. It fills the dictionaries, runs the sales setup, assigns
 * the admin to the point of sale, and creates the customer and service that IssueAsync later
 * sells. RunJobAsync and OperationAsync poll until background work ends. SendInvoiceAsync plays an
 * outside seller's program by calling the KSeF server directly through the KSeF client library.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.DI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Api.Tests;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Settings;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Tests;

/// <summary>
/// The host of the Api tests' fixture with the plugins catalog, inventory, sales, finance, ksef and
/// questpdf as the build lays them out under plugins/, jobs polled every second, and pointed at the
/// KSeF system stand-in (stubs/KsefServer) on a free port. The company (NIP <see cref="CompanyNip"/>),
/// its point of sale, a customer and a service are set up once through the API.
/// </summary>
public sealed class KsefHost : IAsyncLifetime
{
    public const string CompanyNip = "5260250274";
    /// <summary>
    /// Also used as the buyer when a test sends an invoice to the customer from outside the host.
    /// </summary>
    public const string CustomerNip = "5252344078";
    /// <summary>
    /// The token value tests store through TokenAsync before running any job.
    /// </summary>
    public const string Token = "test-ksef-token";

    private readonly HostFixture _fixture = new();
    /// <summary>
    /// Its Url serves both as the KSeF API address and as the availability address given to the
    /// host.
    /// </summary>
    private readonly StandIn _ksef = new("KsefServer");

    public WebApplicationFactory<Program> Host { get; }
    /// <summary>
    /// These ids stay Guid.Empty until InitializeAsync sets them.
    /// </summary>
    public Guid PointOfSaleId { get; private set; }
    public Guid CustomerId { get; private set; }
    public Guid ServiceId { get; private set; }

    public KsefHost()
    {
        // The fixture's installation names the folder the host loads plugins from; each listed
        // plugin's files are copied there, keeping their relative paths.
        var plugins = _fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var id in new[] { "catalog", "inventory", "sales", "finance", "ksef", "questpdf" })
        {
            var from = Path.Combine(Repo.Root, "plugins", id);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(plugins, id, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // File.Copy without overwrite throws if the file already exists, so this relies on
                // the new installation each fixture brings.
                File.Copy(file, to);
            }
        }
        // A one-second job poll keeps RunJobAsync's waits short; the availability URL gets a
        // trailing slash while the API URL does not.
        Host = _fixture.Host.WithWebHostBuilder(builder => builder
            .UseSetting("Jobs:PollSeconds", "1")
            .UseSetting("Ksef:Environment", "test")
            .UseSetting("Ksef:ApiUrl", _ksef.Url)
            .UseSetting("Ksef:LighthouseUrl", _ksef.Url + "/"));
    }

    public async Task InitializeAsync()
    {
        // Runs once before any test in the collection; the single-user check below would fail if
        // UserAsync had added users first.
        var admin = await AdminAsync();
        // A new company's dictionaries are empty: the unit, VAT rate and payment method the documents use.
        await DictionaryAsync(admin, "units", new SaveUnitRequest { Code = "pcs", Names = new() { ["pl"] = "szt." } });
        await DictionaryAsync(admin, "vat-rates", new SaveVatRateRequest { Code = "23", Names = new() { ["pl"] = "23%" }, Rate = 23m, Kind = VatRateKind.Standard });
        await DictionaryAsync(admin, "payment-methods", new SavePaymentMethodRequest { Code = "Transfer", Names = new() { ["pl"] = "Przelew" }, Kind = PaymentKind.Transfer });
        // The sales setup takes the company's NIP and returns the point of sale it creates.
        var setup = await admin.PostAsJsonAsync("/api/sales/setup", new FirstSetupRequest
        {
            Name = "Prilenix Test sp. z o.o.", TaxId = CompanyNip, Street = "ul. Długa 1", PostalCode = "00-001", City = "Warszawa",
        }, ApiJson.Options);
        Assert.True(setup.IsSuccessStatusCode, await setup.Content.ReadAsStringAsync());
        PointOfSaleId = (await setup.Content.ReadFromJsonAsync<FirstSetupResultDto>(ApiJson.Options))!.PointOfSaleId!.Value;
        // The administrator works at the point of sale (the only user yet).
        var me = Assert.Single(await GetAsync<List<PointOfSaleUserDto>>(admin, "/api/sales/points-of-sale/users"));
        // The admin gets this point as both its only and its default point, matching the
        // PointOfSaleId that IssueAsync sends.
        var assigned = await admin.PutAsJsonAsync($"/api/sales/points-of-sale/of-user/{me.UserId}",
            new SaveUserPointsOfSaleRequest { PointIds = [PointOfSaleId], DefaultId = PointOfSaleId }, ApiJson.Options);
        Assert.True(assigned.IsSuccessStatusCode, await assigned.Content.ReadAsStringAsync());
        CustomerId = await PostAsync(admin, "/api/sales/customers", new SaveCustomerRequest
        {
            Name = "Odbiorca S.A.", TaxId = CustomerNip, Street = "ul. Krótka 2", PostalCode = "30-001", City = "Kraków",
        });
        var category = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Usługi" });
        // Net price 100 and rate 23 match the line IssueAsync sends, so an issued document is 2 ×
        // 100 = 200 net.
        ServiceId = await PostAsync(admin, "/api/catalog/products", new SaveProductRequest
        {
            CategoryIds = [category],
            Code = "USL-1", Name = "Usługa doradcza", Kind = ProductKind.Service, NetPrice = 100m, VatRate = 23m,
        });
    }

    private static async Task DictionaryAsync<T>(HttpClient admin, string dictionary, T entry)
    {
        var response = await admin.PostAsJsonAsync($"/api/admin/dictionaries/{dictionary}", entry, ApiJson.Options);
        // A failure names the dictionary in the assert message.
        Assert.True(response.IsSuccessStatusCode, $"{dictionary}: {await response.Content.ReadAsStringAsync()}");
    }

    public Task<HttpClient> AdminAsync() => SignInAsync("admin", "Admin-12345");

    public async Task<HttpClient> SignInAsync(string userName, string password)
    {
        // Each call makes a new client, so clients of different users never share a bearer header.
        var client = Host.CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(userName, password), ApiJson.Options);
        // A failed login throws here rather than returning a client without a token.
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options);
        // Every later request of this client carries the access token.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.AccessToken);
        return client;
    }

    /// <summary>A new user with a role of its own holding <paramref name="permissions"/>, signed in.</summary>
    public async Task<HttpClient> UserAsync(string userName, params string[] permissions)
    {
        // A fresh admin client creates the role and the user; the role is the user name plus
        // "-role", and every such user gets the same password.
        var admin = await AdminAsync();
        (await admin.PostAsJsonAsync("/api/admin/roles", new SaveRoleRequest(userName + "-role", permissions), ApiJson.Options)).EnsureSuccessStatusCode();
        await PostAsync(admin, "/api/admin/users", new CreateUserRequest
        {
            UserName = userName, FirstName = userName, LastName = "Test", Email = $"{userName}@example.com",
            Password = "Ksef-12345", Roles = [userName + "-role"],
        });
        return await SignInAsync(userName, "Ksef-12345");
    }

    /// <summary>Stores the KSeF token as the admin does on the plugin's settings page (null clears it).</summary>
    public static async Task TokenAsync(HttpClient admin, string? token)
    {
        var response = token is null
            ? await admin.DeleteAsync("/api/plugin-settings/ksef/secrets/token")
            : await admin.PutAsJsonAsync("/api/plugin-settings/ksef/secrets/token", new SavePluginSecretRequest { Value = token }, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Saves the KSeF plugin settings given, keeping the others.</summary>
    public static async Task SettingsAsync(HttpClient admin, params (string Key, string Value)[] values)
    {
        // Reads the current values and version first; the request copies them into a new
        // dictionary and sends the Version back as read.
        var current = await GetAsync<PluginSettingsDto>(admin, "/api/plugin-settings/ksef");
        var request = new SavePluginSettingsRequest { Values = new(current.Values), Version = current.Version };
        // Given keys override the copied ones and all others are saved unchanged; an empty string
        // is saved as a value, which tests use to clear a setting.
        foreach (var (key, value) in values) request.Values[key] = value;
        var response = await admin.PutAsJsonAsync("/api/plugin-settings/ksef", request, ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Issues a sales document of one service line to the customer.</summary>
    public async Task<Guid> IssueAsync(HttpClient client, SalesDocumentType type = SalesDocumentType.Invoice) =>
        await PostAsync(client, "/api/sales/documents", new DirectSaleRequest
        {
            Type = type, CustomerId = CustomerId, PointOfSaleId = PointOfSaleId, PaymentMethod = "Transfer",
            Lines = [new SalesOrderLineRequest { ProductId = ServiceId, Quantity = 2, NetPrice = 100m, VatRate = 23m, VatCode = "23" }],
        });

    /// <summary>The NIP the plugin signs in to KSeF with (on the test environment derived from the company's).</summary>
    public static async Task<string> SellerNipAsync(HttpClient admin) =>
        (await GetAsync<KsefTokenStatusDto>(admin, "/api/ksef/token")).AnonymizedNip!;

    /// <summary>
    /// Sends an FA(3) invoice of <paramref name="sellerNip"/> to <paramref name="buyerNip"/> to the KSeF
    /// stand-in, as that seller's own program would, and returns its KSeF number.
    /// </summary>
    public async Task<string> SendInvoiceAsync(string sellerNip, string buyerNip, string number, string kind = "VAT")
    {
        // A separate container with its own KSeF client, aimed at the same server, sends as an
        // outside program and not through the host's plugin.
        var services = new ServiceCollection().AddLogging();
        services.AddKSeFClient(o => o.BaseUrl = _ksef.Url);
        // Warm-up is turned off at registration and run explicitly before the cryptography service
        // is first used.
        services.AddCryptographyClient(CryptographyServiceWarmupMode.Disabled);
        await using var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<IKSeFClient>();
        var crypto = provider.GetRequiredService<ICryptographyService>();
        await crypto.WarmupAsync(default);
        // Authenticates with a KSeF token in the seller's NIP context; the token is constant and
        // the access token from the result authorises every later call.
        var access = (await new AuthCoordinator(provider.GetRequiredService<IAuthorizationClient>())
            .AuthKsefTokenAsync(AuthenticationTokenContextIdentifierType.Nip, sellerNip, "seller-token", crypto)).AccessToken.Token;
        // One set of encryption data serves the whole session: its encrypted symmetric key and IV
        // open the session, and its cipher key and IV encrypt the invoice.
        var encryption = crypto.GetEncryptionData();
        var session = (await client.OpenOnlineSessionAsync(OpenOnlineSessionRequestBuilder.Create()
            .WithFormCode(SystemCode.FA3.GetSystemCode(), SystemCode.FA3.GetSchemaVersion(), SystemCode.FA3.GetValue())
            .WithEncryption(encryption.EncryptionInfo.EncryptedSymmetricKey, encryption.EncryptionInfo.InitializationVector)
            .Build(), access)).ReferenceNumber;
        var xml = Encoding.UTF8.GetBytes(InvoiceXml(sellerNip, buyerNip, number, kind));
        var encrypted = crypto.EncryptBytesWithAES256(xml, encryption.CipherKey, encryption.CipherIv);
        // Hash and size are taken of both the plain XML and the encrypted bytes, and both go into
        // the send request.
        var (plain, wrapped) = (crypto.GetMetaData(xml), crypto.GetMetaData(encrypted));
        var sent = await client.SendOnlineSessionInvoiceAsync(SendInvoiceOnlineSessionRequestBuilder.Create()
            .WithInvoiceHash(plain.HashSHA, plain.FileSize).WithEncryptedDocumentHash(wrapped.HashSHA, wrapped.FileSize)
            .WithEncryptedDocumentContent(Convert.ToBase64String(encrypted)).Build(), session, access);
        // The invoice status is read once, straight after sending, so the server must have
        // assigned the number by then; the session is closed before the check.
        var invoice = await client.GetSessionInvoiceAsync(session, sent.ReferenceNumber, access);
        await client.CloseOnlineSessionAsync(session, access);
        // On failure the message carries the status code, its description and any details.
        Assert.True(invoice.KsefNumber is not null, $"{invoice.Status.Code} {invoice.Status.Description}: {string.Join("; ", invoice.Status.Details ?? [])}");
        return invoice.KsefNumber;
    }

    /// <summary>
    /// A minimal FA(3) invoice: Podmiot1 is the seller, Podmiot2 the buyer, P_1 today's date in
    /// invariant yyyy-MM-dd and P_2 the given number. The amounts are constant: one line of 50.00
    /// net at 23% gives 11.50 VAT and 61.50 gross, the gross the import test expects.
    /// </summary>
    private static string InvoiceXml(string sellerNip, string buyerNip, string number, string kind) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
          <Podmiot1><DaneIdentyfikacyjne><NIP>{sellerNip}</NIP><Nazwa>Dostawca Usług sp. z o.o.</Nazwa></DaneIdentyfikacyjne></Podmiot1>
          <Podmiot2><DaneIdentyfikacyjne><NIP>{buyerNip}</NIP><Nazwa>Prilenix Test sp. z o.o.</Nazwa></DaneIdentyfikacyjne></Podmiot2>
          <Fa>
            <KodWaluty>PLN</KodWaluty>
            <P_1>{DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</P_1>
            <P_2>{number}</P_2>
            <P_13_1>50.00</P_13_1>
            <P_14_1>11.50</P_14_1>
            <P_15>61.50</P_15>
            <RodzajFaktury>{kind}</RodzajFaktury>
            <FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Abonament</P_7><P_8A>szt.</P_8A><P_8B>1</P_8B><P_9A>50.00</P_9A><P_11>50.00</P_11><P_12>23</P_12></FaWiersz>
          </Fa>
        </Faktura>
        """;

    /// <summary>POSTs and returns the id of the <see cref="CreatedResponse"/>.</summary>
    public static async Task<Guid> PostAsync<T>(HttpClient client, string url, T body)
    {
        var response = await client.PostAsJsonAsync(url, body, ApiJson.Options);
        // A failed POST fails the test with the URL, status code and body.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so callers get either a parsed body or an
    /// exception.
    /// </summary>
    public static async Task<T> GetAsync<T>(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<T>(url, ApiJson.Options))!;

    /// <summary>Runs a job through <c>/api/admin/jobs/{key}/run</c> and waits until the run ends.</summary>
    public static async Task<JobRunDto> RunJobAsync(HttpClient admin, string key)
    {
        // Posting with a null body starts the run and returns its id.
        var id = await PostAsync<object?>(admin, $"/api/admin/jobs/{key}/run", null);
        // Polls every 250 ms for up to 90 s; the delay sits in the loop's step, so the first check
        // runs at once.
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; await Task.Delay(250))
        {
            // Single throws if the run is missing from the list or appears twice.
            var run = (await GetAsync<List<JobRunDto>>(admin, $"/api/admin/jobs/{key}/runs")).Single(r => r.Id == id);
            // A finished run is returned whatever its status, so callers assert the status
            // themselves.
            if (run.FinishedAt is not null) return run;
        }
        throw new TimeoutException($"The job {key} did not finish.");
    }

    /// <summary>Starts a background operation by POSTing to <paramref name="url"/> and waits until it ends.</summary>
    public static async Task<OperationDto> OperationAsync(HttpClient client, string url, object? body = null)
    {
        var id = await PostAsync(client, url, body);
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; await Task.Delay(250))
        {
            var operation = (await GetAsync<List<OperationDto>>(client, "/api/operations")).Single(o => o.Id == id);
            // Any state other than Running ends the wait, whether the operation succeeded or not.
            if (operation.State != OperationState.Running) return operation;
        }
        throw new TimeoutException($"The operation {url} did not finish.");
    }

    /// <summary>The <c>code</c> of a problem answer; null for any other answer.</summary>
    public static async Task<string?> CodeAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync() is { Length: > 0 } body ? body : "{}").RootElement
            is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("code", out var code) ? code.GetString() : null;

    public Task DisposeAsync()
    {
        // The host built from the fixture's host is disposed first, then the KSeF server, then the
        // fixture.
        Host.Dispose();
        _ksef.Dispose();
        _fixture.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit gives every class in this collection the one KsefHost and runs those classes one after
/// another, so state stored through the host carries over between tests.
/// </summary>
[CollectionDefinition(Name)]
public sealed class KsefCollection : ICollectionFixture<KsefHost>
{
    public const string Name = "ksef";
}
