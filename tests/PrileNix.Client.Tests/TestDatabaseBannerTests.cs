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
        var auth = Services.GetRequiredService<AuthService>();
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], [], Database: new DatabaseInfo("test", "Test", true)));
        await auth.UseTokensAsync(new TokenResponse("access-1", "refresh-1", DateTimeOffset.UtcNow.AddHours(1)));
        var cut = Render<TestDatabaseBanner>();
        cut.WaitForAssertion(() => Assert.Equal("TEST · ", JSInterop.Invocations["prilenix.markTitle"].Last().Arguments[0]));

        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], [], Database: new DatabaseInfo("main", "Company", false)));
        await auth.UseTokensAsync(new TokenResponse("access-2", "refresh-2", DateTimeOffset.UtcNow.AddHours(1)));
        cut.WaitForAssertion(() => Assert.Equal("", JSInterop.Invocations["prilenix.markTitle"].Last().Arguments[0]));
    }
}
