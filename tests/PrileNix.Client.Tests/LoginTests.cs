/*
 * Fills in and submits the login page against a fake server and checks both outcomes. A refused
 * password shows the server's error and stores nothing. A correct one stores the tokens, reloads
 * the shell and yields an authenticated user whose permissions are claims.
 */
using System.Net;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Client.Pages;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Tests;

/// <summary>The /login page against the auth endpoints, with PrileNix.Client's AuthService behind it.</summary>
public class LoginTests : ShellTest
{
    public LoginTests()
    {
        // Both tests need the site and database routes to answer, here with a single database.
        Server.On("GET api/auth/site", new SiteInfo(false, "", new DatabaseInfo("main", "Acme", false)));
        Server.On("GET api/auth/databases", new[] { new DatabaseInfo("main", "Acme", false) });
    }

    private IRenderedComponent<Login> SignIn(string userName, string password)
    {
        var cut = Render<Login>();
        // Filling starts only once the password field has rendered.
        cut.WaitForElement("input[type=password]");
        cut.Find("input[type=text]").Change(userName);
        cut.Find("input[type=password]").Change(password);
        cut.Find("form").Submit();
        return cut;
    }

    [Fact]
    public void A_wrong_password_shows_the_servers_error_and_stays_signed_out()
    {
        // A 401 problem body whose title the page must show.
        Server.On("POST api/auth/login", new { title = "Wrong user name or password.", code = "invalid_credentials" }, HttpStatusCode.Unauthorized);

        var cut = SignIn("admin", "wrong");

        cut.WaitForAssertion(() => Assert.Equal("Wrong user name or password.", cut.Find(".app-error").TextContent));
        // The request body carries the password under the camel-case key 'password'.
        Assert.Contains(Server.Requests, r => r.Route == "POST api/auth/login" && r.Body!.Contains("\"password\":\"wrong\""));
        Assert.Empty(Services.GetRequiredService<BunitNavigationManager>().History);
        // With no navigation and no write to the 'prilenix.auth' storage key, the user stays
        // signed out.
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "localStorage.setItem" && (string?)i.Arguments[0] == "prilenix.auth");
    }

    [Fact]
    public async Task The_right_password_stores_the_tokens_signs_in_and_reloads_the_shell()
    {
        Server.On("POST api/auth/login", new LoginResponse("access-1", "refresh-1", DateTimeOffset.UtcNow.AddHours(1)));
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], ["core.users.manage"]));

        var cut = SignIn("admin", "secret");

        var navigation = Services.GetRequiredService<BunitNavigationManager>();
        // There is one navigation to the base address, done as a full reload.
        cut.WaitForAssertion(() => Assert.Equal("", Assert.Single(navigation.History).Uri));
        Assert.True(navigation.History.Single().Options.ForceLoad);
        // The value stored under 'prilenix.auth' holds the new access token.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "localStorage.setItem"
            && (string?)i.Arguments[0] == "prilenix.auth" && ((string?)i.Arguments[1])!.Contains("access-1"));
        var state = await Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.Equal("admin", state.User.Identity!.Name);
        // Permissions from the /me answer become 'permission' claims.
        Assert.True(state.User.HasClaim("permission", "core.users.manage"));
    }
}
