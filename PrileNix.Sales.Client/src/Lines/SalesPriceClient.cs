using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

/// <summary>Klient služby predajných cien; dostupnosť služby sa zistí raz, po chybe
/// sa pri ďalšej otázke zisťuje znova.</summary>
public sealed class SalesPriceClient(IApiClient api)
{
    private readonly IApiClient _api = api;
    /// <summary>
    /// One check is shared by all callers. It is reset to null on ApiException, so the next call
    /// asks again.
    /// </summary>
    private Task<bool>? _active;

    /// <summary>Či je služba predajných cien dostupná.</summary>
    public Task<bool> ActiveAsync() => _active ??= AskAsync();

    /// <summary>Predajné ceny produktov pre zákazníka k dátumu; bez produktov alebo bez
    /// dostupnej služby prázdne.</summary>
    public async Task<IReadOnlyDictionary<Guid, SalesPriceDto>> GetAsync(
        Guid? customerId, DateOnly? date, IEnumerable<Guid> productIds)
    {
        // Empty ids and duplicates are dropped. If none remain, the service is not even asked
        // whether it is active.
        var ids = productIds.Where(id => id != Guid.Empty).Distinct().ToList();
        // An empty customer id is sent as null.
        return ids.Count == 0 || !await ActiveAsync()
            ? new Dictionary<Guid, SalesPriceDto>()
            : (await _api.PostAsync<List<SalesPriceDto>>("api/sales/prices",
                new SalesPricesRequest { CustomerId = customerId == Guid.Empty ? null : customerId,
                    Date = date, ProductIds = ids })).ToDictionary(p => p.ProductId);
    }

    private async Task<bool> AskAsync()
    {
        try
        {
            return (await _api.GetAsync<SalesPriceSourcesDto>("api/sales/prices/sources")).Active;
        }
        catch (ApiException)
        {
            _active = null;
            return false;
        }
    }
}
