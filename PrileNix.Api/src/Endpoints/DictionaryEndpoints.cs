/*
 * Registers the dictionary HTTP routes in two groups. Read routes under /dictionaries need only an
 * authenticated user and hand straight off to DictionaryService. Admin routes under
 * /admin/dictionaries need the core.dictionaries.manage permission. Code-keyed dictionaries share
 * the generic Map helper, which builds both a POST and a PUT-by-code route over one save delegate.
 * EU countries are keyed by a Guid instead, so they get their own POST, PUT and DELETE routes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Dictionaries;

namespace PrileNix.Api.Endpoints;

public static class DictionaryEndpoints
{
    public static void MapDictionaryEndpoints(this IEndpointRouteBuilder api)
    {
        // فرهنگ‌های کاربردی فرم — فقط احراز هویت (خواندن آزاد برای کاربران CRM)
        var group = api.MapGroup("/dictionaries").WithTags("Dictionaries").RequireAuthorization();
        group.MapGet("/units", async (DictionaryService service, CancellationToken ct) => await service.GetUnitsAsync(ct));
        group.MapGet("/vat-rates", async (DictionaryService service, CancellationToken ct) => await service.GetVatRatesAsync(ct));
        group.MapGet("/payment-methods", async (DictionaryService service, CancellationToken ct) => await service.GetPaymentMethodsAsync(ct));
        group.MapGet("/currencies", async (DictionaryService service, CancellationToken ct) => await service.GetCurrenciesAsync(ct));
        group.MapGet("/countries", async (DictionaryService service, CancellationToken ct) => await service.GetCountriesAsync(ct));
        group.MapGet("/eu-countries", async (DictionaryService service, CancellationToken ct) => await service.GetEuCountriesAsync(ct));
        // The dictionary name comes from the route and the optional date from the query string.
        // Both pass through unchanged, so GetOptionsAsync alone decides which names are accepted
        // and what a missing date means.
        group.MapGet("/{dictionary}/options",
            async (string dictionary, DateOnly? date, DictionaryService service, CancellationToken ct) =>
                await service.GetOptionsAsync(dictionary, date, ct));

        // مدیریت فرهنگ‌ها (دسترسی مجزا)
        var admin = api.MapGroup("/admin/dictionaries").WithTags("Dictionaries").RequirePermission("core.dictionaries.manage");

        // Each call registers POST /admin/dictionaries/{name} and PUT
        // /admin/dictionaries/{name}/{code}. The lambda only selects which service save method
        // receives the code and body.
        Map<SaveUnitRequest>(admin, "units", (s, code, r, ct) => s.SaveUnitAsync(code, r, ct));
        Map<SaveVatRateRequest>(admin, "vat-rates", (s, code, r, ct) => s.SaveVatRateAsync(code, r, ct));
        Map<SavePaymentMethodRequest>(admin, "payment-methods", (s, code, r, ct) => s.SavePaymentMethodAsync(code, r, ct));
        Map<SaveCurrencyRequest>(admin, "currencies", (s, code, r, ct) => s.SaveCurrencyAsync(code, r, ct));
        Map<SaveCountryRequest>(admin, "countries", (s, code, r, ct) => s.SaveCountryAsync(code, r, ct));

        // Passes a null id and returns 200 with the service result wrapped in CreatedResponse,
        // unlike the code-keyed POST routes, which return 204.
        admin.MapPost("/eu-countries", async (SaveEuCountryRequest request, DictionaryService service, CancellationToken ct) =>
            Results.Ok(new Contracts.Api.CreatedResponse(await service.SaveEuCountryAsync(null, request, ct))));
        // With the guid constraint, a segment that is not a Guid matches no route and never
        // reaches the service.
        admin.MapPut("/eu-countries/{id:guid}", async (Guid id, SaveEuCountryRequest request, DictionaryService service, CancellationToken ct) =>
        {
            await service.SaveEuCountryAsync(id, request, ct);
            return Results.NoContent();
        });
        admin.MapDelete("/eu-countries/{id:guid}", async (Guid id, DictionaryService service, CancellationToken ct) =>
        {
            await service.DeleteEuCountryAsync(id, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// TRequest is bound from the JSON body of both generated routes. The save delegate is the only
    /// per-dictionary difference.
    /// </summary>
    private static void Map<TRequest>(
        RouteGroupBuilder admin, string dictionary,
        Func<DictionaryService, string, TRequest, CancellationToken, Task> save)
    {
        admin.MapPost($"/{dictionary}", async (TRequest request, DictionaryService service, CancellationToken ct) =>
        {
            // The POST route has no code segment, so null is sent through the non-nullable string
            // parameter (null! silences the warning). Telling a new entry from an update by that
            // null is left to the service method.
            await save(service, null!, request, ct);
            return Results.NoContent();
        });
        // The doubled braces escape to a literal route parameter, so "units" yields /units/{code},
        // which binds to the code argument.
        admin.MapPut($"/{dictionary}/{{code}}", async (string code, TRequest request, DictionaryService service, CancellationToken ct) =>
        {
            await save(service, code, request, ct);
            return Results.NoContent();
        });
    }
}
