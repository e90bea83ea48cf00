/*
 * Checks that AuthService, after a refresh answer it cannot parse, refreshes again on the next
 * token request.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Tests;

/// <summary>PrileNix.Client's AuthService renewing the access token against the auth endpoints.</summary>
public class AuthServiceTests : ShellTest
{
    [Fact]
    public async Task A_refresh_whose_answer_cannot_be_read_is_tried_again_on_the_next_request()
    {
        var auth = Services.GetRequiredService<AuthService>();
        Server.On("POST api/auth/refresh", "not a token");
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "admin", ["admin"], []));

        // The access token expires in ten seconds; taking these tokens runs the refresh, whose
        // non-token answer throws JsonException.
        await Assert.ThrowsAsync<JsonException>(() => auth.UseTokensAsync(new TokenResponse("access-1", "refresh-1", DateTimeOffset.UtcNow.AddSeconds(10))));
        Server.On("POST api/auth/refresh", new TokenResponse("access-2", "refresh-2", DateTimeOffset.UtcNow.AddHours(1)));

        Assert.Equal("access-2", await auth.GetAccessTokenAsync());
    }
}
