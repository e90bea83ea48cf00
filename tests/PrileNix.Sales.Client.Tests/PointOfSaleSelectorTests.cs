/*
 * Renders the point-of-sale selector with bUnit against a fake API. It checks both what the
 * selector shows and the X-Point-Of-Sale value that PointOfSaleRequestHeader hands out for
 * outgoing requests. The constructor registers the dependencies as singletons, so the selector,
 * the header source and the tests share one CurrentPointOfSale. Tests set _mine before rendering,
 * since the fake reads it at call time, and they wait for the asynchronous load before asserting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;
using PrileNix.Contracts.Client.Tests;

namespace PrileNix.Sales.Client.Tests;

/// <summary>The point of sale in the layout header, and the X-Point-Of-Sale header it puts on requests.</summary>
public class PointOfSaleSelectorTests : BunitContext
{
    private static readonly MyPointOfSaleDto Shop = new(Guid.NewGuid(), "S1", "Shop", Guid.NewGuid());
    private static readonly MyPointOfSaleDto Depot = new(Guid.NewGuid(), "D1", "Depot", Guid.NewGuid());
    /// <summary>
    /// The points the fake returns for the user; it stays empty unless a test assigns it.
    /// </summary>
    private List<MyPointOfSaleDto> _mine = [];

    public PointOfSaleSelectorTests()
    {
        // Loose mode lets JS calls that no test configured, such as the localStorage read, return
        // defaults instead of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        AddAuthorization();
        Services.AddSingleton<IStringLocalizer, ClientTest.KeyLocalizer>();
        Services.AddSingleton<IApiClient>(new MineApi(this));
        Services.AddSingleton<IWorkContext, WorkContext>();
        Services.AddSingleton<CurrentPointOfSale>();
        Services.AddSingleton<PointOfSaleRequestHeader>();
        Services.AddFallbackServiceProvider(new ClientTest.Nothing());
    }

    /// <summary>
    /// Returns null when no X-Point-Of-Sale pair is produced; SingleOrDefault throws if there are
    /// two.
    /// </summary>
    private string? HeaderValue() => Services.GetRequiredService<PointOfSaleRequestHeader>().Get()
        .Where(h => h.Key == "X-Point-Of-Sale").Select(h => h.Value).SingleOrDefault();

    [Fact]
    public void A_single_point_is_shown_by_name_and_sent_with_requests()
    {
        _mine = [Shop];

        var cut = Render<PointOfSaleSelector>();

        cut.WaitForAssertion(() => Assert.Equal("Shop", cut.Find(".app-point-of-sale").TextContent));
        Assert.Equal(Shop.Id.ToString(), HeaderValue());
    }

    [Fact]
    public void The_remembered_point_wins_over_the_first_one()
    {
        _mine = [Shop, Depot];
        // Stores Depot's id under the selector's localStorage key; without it the first point,
        // Shop, would be chosen.
        JSInterop.Setup<string?>("localStorage.getItem", "prilenix.pointOfSale").SetResult(Depot.Id.ToString());

        var cut = Render<PointOfSaleSelector>();

        cut.WaitForAssertion(() => Assert.Equal(Depot.Id.ToString(), HeaderValue()));
        // With two points the name label is not rendered.
        Assert.Empty(cut.FindAll(".app-point-of-sale"));
    }

    [Fact]
    public void Without_points_no_header_is_sent()
    {
        var cut = Render<PointOfSaleSelector>();

        // Loaded shows that the empty answer has arrived, so the missing header is not just a load
        // that is still pending.
        cut.WaitForAssertion(() => Assert.True(Services.GetRequiredService<CurrentPointOfSale>().Loaded));
        Assert.Null(HeaderValue());
    }

    /// <summary>Answers only the user's points of sale.</summary>
    private sealed class MineApi(PointOfSaleSelectorTests test) : IApiClient
    {
        // Answers later, as HTTP does: the point of sale keeps its pending load before anyone awaits it.
        public async Task<T> GetAsync<T>(string url, CancellationToken ct = default)
        {
            await Task.Yield();
            // Returns a copy of _mine for the mine endpoint; any other URL fails with a 404
            // ApiException.
            return url == "api/sales/points-of-sale/mine"
                ? (T)(object)test._mine.ToList()
                : throw new ApiException(new ApiError("http_404", "", 404));
        }
        /// <summary>
        /// Every other call throws, so any use of the API beyond the mine query fails the test.
        /// </summary>
        public Task<T> PostAsync<T>(string url, object? body = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task PostAsync(string url, object? body = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task PutAsync(string url, object body, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
