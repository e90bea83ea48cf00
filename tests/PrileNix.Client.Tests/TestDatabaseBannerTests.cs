/*
 * Renders PrileNix.Client's TestDatabaseBanner against the faked server and JS interop that
 * ShellTest provides. Tokens handed to AuthService, or restored from localStorage, make the client
 * call api/auth/me, and the DatabaseInfo in that reply decides whether the banner shows. The title
 * mark is checked through the prilenix.markTitle interop calls.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Tests;

/// <summary>PrileNix.Client's TestDatabaseBanner marking the tab's title while the database is a test one.</summary>
public class TestDatabaseBannerTests : ShellTest
{
    [Fact]
    public async Task Signing_in_to_a_production_database_after_a_test_one_takes_the_mark_off_the_title()
    {
        // AuthService comes from the same container the banner uses, so tokens set here reach the
        // rendered component.
        var auth = Services.GetRequiredService<AuthService>();
        // The reply is set up before the tokens, so loading the user returns a database flagged
        // true.
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], [], Database: new DatabaseInfo("test", "Test", true)));
        await auth.UseTokensAsync(new TokenResponse("access-1", "refresh-1", DateTimeOffset.UtcNow.AddHours(1)));
        var cut = Render<TestDatabaseBanner>();
        cut.WaitForElement(".app-test-database");

        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], [], Database: new DatabaseInfo("main", "Company", false)));
        await auth.UseTokensAsync(new TokenResponse("access-2", "refresh-2", DateTimeOffset.UtcNow.AddHours(1)));
        // Invocations keeps every earlier call, so Last picks the call made after the switch; an
        // empty string means the mark is gone.
        cut.WaitForAssertion(() => Assert.Equal("", JSInterop.Invocations["prilenix.markTitle"].Last().Arguments[0]));
    }

    [Fact]
    public void After_a_page_load_the_banner_shows_once_the_stored_session_to_a_test_database_is_restored()
    {
        // The stored session is read from the prilenix.auth key and serialized with
        // ApiJson.Options, as the client stores it.
        JSInterop.Setup<string?>("localStorage.getItem", "prilenix.auth").SetResult(
            System.Text.Json.JsonSerializer.Serialize(new TokenResponse("access-1", "refresh-1", DateTimeOffset.UtcNow.AddHours(1)), ApiJson.Options));
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], [], Database: new DatabaseInfo("test", "Test", true)));

        var cut = Render<TestDatabaseBanner>();
        // The text joins the App.TestDatabase entry with the database's display name.
        cut.WaitForAssertion(() => Assert.Equal("App.TestDatabase: Test", cut.Find(".app-test-database").TextContent));
    }
}
