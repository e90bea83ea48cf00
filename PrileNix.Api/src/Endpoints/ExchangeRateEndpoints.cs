/*
 * Maps the exchange-rate HTTP routes onto two route groups that share the "/exchange-rates"
 * prefix. The read group is open to any signed-in caller, with a view permission added on
 * "/latest". The manage group requires the manage permission on every route. Each handler forwards
 * its bound arguments to IExchangeRates or ExchangeRateService and returns the service's result,
 * except delete, which answers 204.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Dictionaries;

namespace PrileNix.Api.Endpoints;

public static class ExchangeRateEndpoints
{
    public static void MapExchangeRateEndpoints(this IEndpointRouteBuilder api)
    {
        // Any signed-in user: the rate effective on a day; the latest rates need the view permission.
        var exchangeRates = api.MapGroup("/exchange-rates").WithTags("Exchange rates").RequireAuthorization();
        // Currency and day are not route segments, so they bind from the query string.
        exchangeRates.MapGet("/before", async (string currency, DateOnly day, IExchangeRates rates, CancellationToken ct)
            => await rates.BeforeAsync(currency, day, ct));
        exchangeRates.MapGet("/latest", async (ExchangeRateService rates, CancellationToken ct)
            => await rates.LatestAsync(ct)).RequirePermission("core.exchange_rates.view");

        // Manual operation: fetch the rates for a period into the store on demand;
        // and the manual rates.
        var manage = api.MapGroup("/exchange-rates").WithTags("Exchange rates").RequirePermission("core.exchange_rates.manage");
        manage.MapPost("/fetch", async (FetchExchangeRatesRequest request, ExchangeRateService rates, CancellationToken ct)
            => await rates.FetchAsync(request.From, request.To, ct)).WithoutTransaction();
        // The guid route constraint means a segment that is not a GUID matches no route here and
        // never reaches the service.
        manage.MapGet("/{id:guid}", async (Guid id, ExchangeRateService rates, CancellationToken ct)
            => await rates.GetManualAsync(id, ct));
        // POST passes a null id and PUT passes the route id, so SaveManualAsync handles both. The
        // caller's identity name, which may be null, goes along with the request.
        manage.MapPost("/", async (SaveExchangeRateRequest request, ClaimsPrincipal user, ExchangeRateService rates, CancellationToken ct)
            => await rates.SaveManualAsync(null, request, user.Identity?.Name, ct));
        manage.MapPut("/{id:guid}", async (Guid id, SaveExchangeRateRequest request, ClaimsPrincipal user, ExchangeRateService rates, CancellationToken ct)
            => await rates.SaveManualAsync(id, request, user.Identity?.Name, ct));
        manage.MapDelete("/{id:guid}", async (Guid id, ExchangeRateService rates, CancellationToken ct) =>
        {
            await rates.DeleteManualAsync(id, ct);
            return Results.NoContent();
        });
    }
}
