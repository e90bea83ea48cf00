/*
 * Drives the PrileNix.Api host end to end over HTTP: user administration, sign-in refusals, NBP
 * exchange-rate fetching, online licence activation, the two-factor security setting and custom
 * fields. Every test reaches the host through the collection's shared HostFixture, which supplies
 * the host factory, an admin client, the operator setup code and the NBP server URL. Because the
 * host is shared, users, currencies and settings written by one test persist for the others. The
 * two-factor test therefore puts its setting back in a finally block. The custom-field test builds
 * a derived host and signs in to it directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;

namespace PrileNix.Api.Tests;

/// <summary>The host PrileNix.Api as it joins PrileNix.Infrastructure on a real PostgreSQL: sign-in, permissions, NBP rates, the publisher.</summary>
[Collection(HostCollection.Name)]
public sealed class HostTests(HostFixture fixture)
{
    /// <summary>
    /// All tests share one host, so the clerk user, the currencies and the settings saved here stay
    /// in place for later tests in the collection.
    /// </summary>
    private HostFactory Host => fixture.Host;

    [Fact]
    public async Task Seeded_admin_signs_in_and_lists_the_users_while_a_wrong_password_is_refused()
    {
        var admin = await fixture.AdminAsync();
        var users = await admin.GetFromJsonAsync<List<UserAdminDto>>("/api/admin/users", ApiJson.Options);
        Assert.Contains(users!, u => u.UserName == "admin" && u.Roles.Contains("Administrator"));

        // A fresh client carries no token, so the refusal rests on the wrong password alone;
        // CodeAsync then reads the error code from the JSON body.
        var refused = await Host.CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest("admin", "Admin-wrong"), ApiJson.Options);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("invalid_credentials", await CodeAsync(refused));
    }

    [Fact]
    public async Task Admin_users_are_refused_without_a_token_and_to_a_user_without_the_permission()
    {
        // With no token the answer is 401, while the clerk below is signed in without the
        // permission and gets 403; the two statuses separate authentication from authorization.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Host.CreateClient().GetAsync("/api/admin/users")).StatusCode);

        var admin = await fixture.AdminAsync();
        // The request sets no roles, which is what leaves the clerk without access to the user
        // list.
        var created = await admin.PostAsJsonAsync("/api/admin/users", new CreateUserRequest
        {
            UserName = "clerk", FirstName = "Anna", LastName = "Nowak", Email = "clerk@example.com", Password = "Clerk-12345",
        }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);

        // The clerk signs in through the same host, so the token comes from the login endpoint
        // exercised in the first test.
        var clerk = await Host.SignInAsync("clerk", "Clerk-12345");
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.GetAsync("/api/admin/users")).StatusCode);
    }

    [Fact]
    public async Task Exchange_rates_are_fetched_from_the_nbp_stand_in()
    {
        var admin = await fixture.AdminAsync();
        // The rates are PLN for one unit: PLN is the base currency, EUR the one fetched.
        foreach (var currency in new[]
                 {
                     new SaveCurrencyRequest { Code = "PLN", Names = new() { ["pl"] = "złoty" }, Symbol = "zł", IsBase = true },
                     new SaveCurrencyRequest { Code = "EUR", Names = new() { ["pl"] = "euro" }, Symbol = "€" },
                 })
            Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/admin/dictionaries/currencies", currency, ApiJson.Options)).StatusCode);

        // The window runs fourteen days back to today, so weekend days and holidays without a
        // published table still leave days that have one.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var fetched = await admin.PostAsJsonAsync("/api/exchange-rates/fetch",
            new FetchExchangeRatesRequest { From = today.AddDays(-14), To = today }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.OK, fetched.StatusCode);
        var result = await fetched.Content.ReadFromJsonAsync<FetchExchangeRatesResult>(ApiJson.Options);
        // Tables and Saved must both be positive; the message prints the whole result if either is
        // zero.
        Assert.True(result!.Tables > 0 && result.Saved > 0, $"{result}");

        var latest = await admin.GetFromJsonAsync<List<LatestExchangeRateDto>>("/api/exchange-rates/latest", ApiJson.Options);
        // Single requires exactly one latest rate, since PLN is the base and gets no rate of its
        // own, leaving only EUR.
        var euro = Assert.Single(latest!).Rate;
        Assert.Equal(("EUR", ExchangeRateSource.Nbp), (euro.Currency, euro.Source));

        // The same day's table straight from the stand-in holds the same rate and number.
        using var nbp = new HttpClient();
        // The stored table date is used for both ends of the range, so the request returns just
        // that day's table.
        var day = euro.Date.ToString("yyyy-MM-dd");
        // The response is a JSON array of tables; index 0 is the one for the requested day.
        var table = (await nbp.GetFromJsonAsync<JsonElement>($"{fixture.Nbp.Url}/api/exchangerates/tables/a/{day}/{day}/?format=json"))[0];
        // mid is table A's average rate; Single fails if EUR is missing from the table or listed
        // twice.
        var mid = table.GetProperty("rates").EnumerateArray().Single(r => r.GetProperty("code").GetString() == "EUR").GetProperty("mid").GetDecimal();
        // Comparing a tuple checks both the rate and the table number in one assertion.
        Assert.Equal((mid, table.GetProperty("no").GetString()), (euro.Rate, euro.TableNumber));
    }

    [Fact]
    public async Task Online_licence_activation_is_refused_by_the_publisher_stand_in()
    {
        var client = Host.CreateClient();
        // Setup needs no bearer token, only HostFixture.SetupCode, and it answers with the
        // operator's access token.
        var setup = await client.PostAsJsonAsync("/api/operator/setup",
            new OperatorSetupRequest { Code = HostFixture.SetupCode, UserName = "operator", Password = "Operator-12345" }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.OK, setup.StatusCode);
        var token = await setup.Content.ReadFromJsonAsync<OperatorTokenResponse>(ApiJson.Options);
        client.DefaultRequestHeaders.Authorization = new("Bearer", token!.AccessToken);

        // The server is left empty, as the operator page allows: Publisher:Server names it.
        var activation = await client.PostAsJsonAsync("/api/operator/license/online",
            new ActivateOnlineLicenseRequest { ActivationKey = "PNX-TEST-0000-0000" }, ApiJson.Options);
        // The publisher refuses the key, so the host answers 422 with publisher_key_unknown
        // instead of storing a licence.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, activation.StatusCode);
        Assert.Equal("publisher_key_unknown", await CodeAsync(activation));

        var status = await client.GetFromJsonAsync<LicenseStatusDto>("/api/operator/license", ApiJson.Options);
        // A missing Online block and a false Connected both count as not connected.
        Assert.False(status!.Online?.Connected ?? false);
    }

    [Fact]
    public async Task The_two_factor_policy_saves_as_it_comes_and_Everyone_asks_the_admin_for_a_second_step()
    {
        var admin = await fixture.AdminAsync();
        var form = await admin.GetFromJsonAsync<PluginSettingsDto>("/api/plugin-settings/security", ApiJson.Options);
        var mode = form!.Fields.Single(f => f.Key == "twoFactor");
        Assert.Contains(mode.Options!, o => o.Value == mode.DefaultValue);
        // Only fields with a default are sent, each with its stored value if present, otherwise
        // its default; for example, an unset twoFactor goes back as its default.
        var values = form.Fields.Where(f => f.DefaultValue is not null).ToDictionary(f => f.Key, f => form.Values.GetValueOrDefault(f.Key) ?? f.DefaultValue!);
        // Each save carries the version read last; that is why the version is read again before
        // every later save.
        var saved = await admin.PutAsJsonAsync("/api/plugin-settings/security", new SavePluginSettingsRequest { Values = values, Version = form.Version }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        var version = (await admin.GetFromJsonAsync<PluginSettingsDto>("/api/plugin-settings/security", ApiJson.Options))!.Version;
        values["twoFactor"] = "Everyone";
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/plugin-settings/security", new SavePluginSettingsRequest { Values = values, Version = version }, ApiJson.Options)).StatusCode);
        try
        {
            // A fresh client signs in with the correct password, and under Everyone the response
            // must hold a TwoFactor step.
            var login = await Host.CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest("admin", "Admin-12345"), ApiJson.Options);
            Assert.NotNull((await login.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options))!.TwoFactor);
        }
        finally
        {
            // The default is restored even if the assertion fails, so later tests that sign in as
            // admin do not meet a second step.
            values["twoFactor"] = mode.DefaultValue!;
            version = (await admin.GetFromJsonAsync<PluginSettingsDto>("/api/plugin-settings/security", ApiJson.Options))!.Version;
            await admin.PutAsJsonAsync("/api/plugin-settings/security", new SavePluginSettingsRequest { Values = values, Version = version }, ApiJson.Options);
        }
    }

    [Fact]
    public async Task The_admin_list_of_custom_fields_holds_an_inactive_field_so_it_can_be_switched_on_again()
    {
        // The derived host also registers test.thing as an extensible entity, and the using block
        // disposes of it at the end of the test.
        using var host = Host.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton(new ExtensibleEntityRegistration("test.thing", "Test.Thing"))));
        var admin = host.CreateClient();
        // The fixture's admin client belongs to the base host, so this test signs in to the
        // derived host itself.
        var login = await admin.PostAsJsonAsync("/api/auth/login", new LoginRequest("admin", "Admin-12345"), ApiJson.Options);
        admin.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options))!.AccessToken);
        var created = await admin.PostAsJsonAsync("/api/admin/custom-fields/test.thing",
            new SaveCustomFieldRequest { Key = "off", Labels = new() { ["en"] = "Off" }, Type = CustomFieldType.Text, IsActive = false }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);

        var fields = await admin.GetFromJsonAsync<List<CustomFieldDto>>("/api/admin/custom-fields/test.thing", ApiJson.Options);
        // The field was saved inactive, yet the admin list still returns it.
        Assert.Contains(fields!, f => f.Key == "off" && !f.IsActive);
    }

    /// <summary>
    /// GetProperty throws if the body has no code property, so a response without an error code
    /// fails the test.
    /// </summary>
    private static async Task<string?> CodeAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();
}
