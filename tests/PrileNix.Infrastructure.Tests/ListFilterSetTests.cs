/*
 * Saves a filter set for the exchange-rates list, then marks it as the company default twice, each
 * call in its own scope as a separate request would be. The test checks that the second call keeps
 * the set as the company default rather than dropping it.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Lists;
using PrileNix.Infrastructure.Lists;

namespace PrileNix.Infrastructure.Tests;

/// <summary>Saved filter sets of the core list "core.exchange-rates", each call in its own scope as a request.</summary>
public sealed class ListFilterSetTests(MigratedDatabase fixture) : IClassFixture<MigratedDatabase>
{
    private const string List = "core.exchange-rates";
    /// <summary>
    /// A user with a new id each time the class is created, holding the list's view permission and
    /// the company-lists permission.
    /// </summary>
    private readonly ListUser _user = new(Guid.NewGuid(), new HashSet<string> { "core.exchange_rates.view", "core.lists.company" });

    private async Task<T> InScopeAsync<T>(Func<ListFilterSetService, Task<T>> work)
    {
        await using var scope = fixture.Services.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<ListFilterSetService>());
    }

    [Fact]
    public async Task Company_default_set_again_stays_the_default()
    {
        var set = await InScopeAsync(s => s.SaveAsync(List, new SaveListFilterSetRequest(null, "Euro", true, []), _user, CancellationToken.None));
        // Two calls in a row mark the same set as the default.
        for (var i = 0; i < 2; i++)
            await InScopeAsync(async s =>
            {
                await s.SetDefaultAsync(List, new SetListFilterDefaultRequest(set.Id, true), _user, CancellationToken.None);
                return 0;
            });

        // After both calls, the list's company default is still the saved set.
        Assert.Equal(set.Id, (await InScopeAsync(s => s.GetAsync(List, _user, CancellationToken.None))).CompanyDefault);
    }
}
