/*
 * Drives the customer portal's public endpoints over HTTP against the shared sales host. One test
 * checks the refusals for unknown accounts, bad setup links, bad challenges and missing or staff
 * tokens. The other walks an invited customer through setup, the two-step sign-in and document
 * access. Mailed links and codes are read back from the administrator's notifications list rather
 * than captured, so the notification templates must be saved before the invitation and the code
 * are queued. Setup and sign-in each run on a client with its own remote address.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Notifications;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

/// <summary>The customer portal's public API as the portal pages of PrileNix.Sales.Portal call it.</summary>
[Collection(SalesCollection.Name)]
public sealed class PortalTests(SalesHost host)
{
    /// <summary>
    /// Searches up to 200 notifications by e-mail, keeps those of the given template and takes the
    /// newest. It then returns the pattern's first capture group from the body, falling back to the
    /// short body and then to an empty string. First throws when no notice of that template exists
    /// yet.
    /// </summary>
    private async Task<string> LatestAsync(string email, string template, string pattern)
    {
        var notices = (await GetAsync<NotificationPageDto>(host.Admin, $"/api/admin/notifications?search={Uri.EscapeDataString(email)}&take=200")).Items;
        // Ordering by CreatedAt descending makes a later message of the same template win over an
        // earlier one, such as a second invitation.
        var notice = notices.Where(n => n.Template == template).OrderByDescending(n => n.CreatedAt).First();
        var body = notice.Body ?? notice.ShortBody ?? "";
        // Regex.Match on a failed match would give an empty group value, so the match is asserted
        // first, with the whole notice serialized as JSON in the failure message.
        Assert.True(Regex.IsMatch(body, pattern), System.Text.Json.JsonSerializer.Serialize(notice));
        return Regex.Match(body, pattern).Groups[1].Value;
    }

    /// <summary>
    /// A portal visitor from an address of its own: the sign-in steps are limited per address
    /// (PublicApi:StrictPermitPerMinute), as customers come from addresses of their own.
    /// </summary>
    private HttpClient Visitor(string address) =>
        new(host.Host.Server.CreateHandler(context => context.Connection.RemoteIpAddress = IPAddress.Parse(address)))
        { BaseAddress = host.Host.Server.BaseAddress };

    /// <summary>
    /// Uses a fresh client with no captcha header and no bearer token, so every call below must be
    /// refused.
    /// </summary>
    [Fact]
    public async Task The_portal_refuses_unknown_accounts_links_and_challenges_and_keeps_its_data_behind_a_customer_token()
    {
        var portal = host.Host.CreateClient();
        // Sign-in asks for a captcha answer before it looks at the account.
        Assert.Equal("captcha_failed", (await RefusedAsync(portal.PostAsJsonAsync("/public/sales/portal/login",
            new PortalLoginRequest { Email = "nobody@portal.test", Password = "Whatever-123!" }, ApiJson.Options))).Code);
        Assert.Equal("portal_link_invalid", (await RefusedAsync(portal.PostAsJsonAsync("/public/sales/portal/setup/start",
            new PortalSetupStartRequest { Token = "not-a-token" }, ApiJson.Options))).Code);
        // An unknown challenge gets the same code as a wrong code for a real challenge.
        Assert.Equal("portal_code_invalid", (await RefusedAsync(portal.PostAsJsonAsync("/public/sales/portal/login/verify",
            new PortalVerifyRequest { Challenge = "nope", Code = "123456" }, ApiJson.Options))).Code);
        // Both reads need a customer token; RefusedAsync gives a null Code when the 401 answer has
        // an empty body, which is why only the status is compared.
        foreach (var url in new[] { "/public/sales/portal/me", "/public/sales/portal/documents" })
            Assert.Equal(401, (await RefusedAsync(portal.GetAsync(url))).Status);
        // A staff token is no customer token.
        Assert.Equal(401, (await RefusedAsync(host.Admin.GetAsync("/public/sales/portal/documents"))).Status);
    }

    /// <summary>
    /// The steps depend on their order: templates before the invitation, setup before sign-in, and
    /// the code is read only after the right password has produced a challenge.
    /// </summary>
    [Fact]
    public async Task An_invited_customer_sets_up_the_account_signs_in_with_the_mailed_code_and_sees_only_its_documents()
    {
        const string email = "buyer@portal.test", password = "Portal-Secret-2026!";
        // The second customer has no e-mail; it only owns the invoice that must stay hidden from
        // the first.
        var customer = await host.CustomerAsync("Portal Buyer", email);
        var other = await host.CustomerAsync("Someone Else");
        var product = await host.ProductAsync("PT1", 100m, stock: 5);
        // Each call posts a one-line transfer invoice of one unit at 100 net, VAT code 23, for the
        // given customer and returns the new document's id. The stock of 5 covers both sales.
        var sale = (Guid who) => PostAsync(host.Admin, "/api/sales/documents", new DirectSaleRequest
        {
            Type = SalesDocumentType.Invoice, CustomerId = who, PointOfSaleId = host.PointOfSaleId, PaymentMethod = "Transfer",
            Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = 1, NetPrice = 100m, VatCode = "23" }],
        });
        var own = await sale(customer);
        var foreign = await sale(other);

        // The texts of the two messages as the administrator writes them on the notifications page
        // (the repository holds no default texts): the queue renders them with the link and the code.
        foreach (var (template, body) in new[] { ("sales.portal_login", "Set up your account: {link}"), ("sales.portal_code", "Your code: {code}") })
            await OkAsync(host.Admin.PutAsJsonAsync($"/api/admin/notifications/templates/{template}/en",
                new SaveNotificationTemplateRequest { Subject = template, Body = body }, ApiJson.Options));

        // The invitation queues the sales.portal_login message whose rendered link carries the
        // setup token.
        await PostAsync(host.Admin, $"/api/sales/customers/{customer}/portal-accounts", new InvitePortalRequest { Email = email, Language = "en" });
        Assert.Contains(await GetAsync<List<PortalAccountDto>>(host.Admin, $"/api/sales/customers/{customer}/portal-accounts"), a => a.Email == email);
        // The character class admits %, so a URL-escaped token is taken exactly as it appears in
        // the link and sent back unchanged.
        var token = await LatestAsync(email, "sales.portal_login", @"token=([A-Za-z0-9_\-%]+)");

        var setup = Visitor("192.0.2.10");
        // setup/start only checks the token; the same token is used again by both setup calls
        // below.
        await SendAsync<PortalSetupDto>(setup.PostAsJsonAsync("/public/sales/portal/setup/start", new PortalSetupStartRequest { Token = token }, ApiJson.Options));
        // The weak password is refused without using up the token, since the next call succeeds
        // with it.
        Assert.Equal("portal_password_weak", (await RefusedAsync(setup.PostAsJsonAsync("/public/sales/portal/setup",
            new PortalSetupRequest { Token = token, Password = "short", Method = PortalTwoFactor.Email }, ApiJson.Options))).Code);
        await SendAsync<PortalSetupResultDto>(setup.PostAsJsonAsync("/public/sales/portal/setup",
            new PortalSetupRequest { Token = token, Password = password, Method = PortalTwoFactor.Email }, ApiJson.Options));

        // Sign-in as the Login page sends it: the language of the code and the development captcha's answer.
        var portal = Visitor("192.0.2.11");
        // Put on the default headers, so both login attempts carry the captcha answer.
        portal.DefaultRequestHeaders.Add("X-Captcha-Token", "development-ok");
        // A wrong password for a real account is refused with a code of its own and yields no
        // challenge.
        Assert.Equal("portal_login_failed", (await RefusedAsync(portal.PostAsJsonAsync("/public/sales/portal/login",
            new PortalLoginRequest { Email = email, Password = "Wrong-Password-1!", Language = "en" }, ApiJson.Options))).Code);
        var challenge = await SendAsync<PortalChallengeDto>(portal.PostAsJsonAsync("/public/sales/portal/login",
            new PortalLoginRequest { Email = email, Password = password, Language = "en" }, ApiJson.Options));
        // The challenge's method is the one chosen during setup.
        Assert.Equal(PortalTwoFactor.Email, challenge.Method);
        // The seven-character code is refused, and the challenge stays usable for the right code
        // afterwards.
        Assert.Equal("portal_code_invalid", (await RefusedAsync(portal.PostAsJsonAsync("/public/sales/portal/login/verify",
            new PortalVerifyRequest { Challenge = challenge.Challenge, Code = "000000x" }, ApiJson.Options))).Code);
        // Takes the six digits standing alone in the rendered code message, e.g. "Your code:
        // 123456" gives 123456.
        var code = await LatestAsync(email, "sales.portal_code", @"\b(\d{6})\b");
        var session = await SendAsync<PortalSessionDto>(portal.PostAsJsonAsync("/public/sales/portal/login/verify",
            new PortalVerifyRequest { Challenge = challenge.Challenge, Code = code }, ApiJson.Options));

        // Verifying returns the token but does not sign the client in; /me stays closed until the
        // token is sent as a Bearer header.
        Assert.Equal(401, (await RefusedAsync(portal.GetAsync("/public/sales/portal/me"))).Status);
        portal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        // The is var pattern always matches; it only lets the profile's name and e-mail be
        // compared as one tuple.
        Assert.Equal(("Portal Buyer", email), await GetAsync<PortalProfileDto>(portal, "/public/sales/portal/me") is var me ? (me.CustomerName, me.Email) : default);
        var documents = await GetAsync<List<PortalDocumentDto>>(portal, "/public/sales/portal/documents");
        Assert.Contains(documents, d => d.Id == own);
        Assert.DoesNotContain(documents, d => d.Id == foreign);
        // Another customer's PDF answers 404, not 403.
        Assert.Equal(404, (await RefusedAsync(portal.GetAsync($"/public/sales/portal/documents/{foreign}/pdf"))).Status);

        // After signing out everywhere the old token no longer opens the portal.
        await OkAsync(portal.PostAsync("/public/sales/portal/logout-all", null));
        // logout-all invalidates the token already on the client's headers.
        Assert.Equal(401, (await RefusedAsync(portal.GetAsync("/public/sales/portal/me"))).Status);
    }
}
