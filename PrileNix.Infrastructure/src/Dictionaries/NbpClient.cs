using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Dictionaries;

/// <summary>
/// Tabela kursów NBP (table A): średni kurs waluty wobec PLN na dany dzień.
/// </summary>
public sealed record NbpTable(
    [property: JsonPropertyName("no")] string Number,
    [property: JsonPropertyName("effectiveDate")] DateOnly Date,
    [property: JsonPropertyName("rates")] IReadOnlyList<NbpRate> Rates);

/// <summary>
/// Kurs waluty wobec PLN — 1 jednostka waluty = <see cref="Mid"/> zł.
/// </summary>
public sealed record NbpRate(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("mid")] decimal Mid);

/// <summary>
/// Klient publicznego API NBP (https://api.nbp.pl). Bez autoryzacji.
/// </summary>
public sealed class NbpClient
{
    public const string HttpClientName = "nbp";

    /// <summary>Granica zakresu w API NBP.</summary>
    public const int MaxDays = 93;

    private readonly IHttpClientFactory _http;
    private readonly ILogger<NbpClient> _logger;

    /// <summary>Adres API NBP — ustawienie <c>Nbp:BaseUrl</c>, domyślnie prawdziwy.</summary>
    private readonly string _baseUrl;

    public NbpClient(IHttpClientFactory http, ILogger<NbpClient> logger, IConfiguration? configuration = null)
    {
        _http = http;
        _logger = logger;
        _baseUrl = (configuration?["Nbp:BaseUrl"] is { Length: > 0 } url ? url : "https://api.nbp.pl").TrimEnd('/');
    }

    /// <summary>
    /// Tabele kursów średnich (A) z publikacji w zakresie <c>[from; to]</c>.
    /// Komunikat NBP „Brak danych" (404) oznacza brak publikacji w zakresie —
    /// wynikiem jest pusta lista. Błąd połączenia lub usługi to
    /// <c>exchange_rates_unavailable</c>.
    /// </summary>
    public async Task<IReadOnlyList<NbpTable>> GetTablesAsync(
        DateOnly from, DateOnly to,
        CancellationToken cancellationToken)
    {
        try
        {
            using var client = _http.CreateClient(HttpClientName);
            // Invariant culture keeps the dates in the URL as yyyy-MM-dd whatever the server
            // culture is.
            using var response = await client.GetAsync(
                string.Create(CultureInfo.InvariantCulture,
                    $"{_baseUrl}/api/exchangerates/tables/a/{from:yyyy-MM-dd}/{to:yyyy-MM-dd}/?format=json"),
                cancellationToken);

            // A 404 means NBP published no table in the range, so it yields an empty list rather
            // than an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Array.Empty<NbpTable>();

            response.EnsureSuccessStatusCode();
            var tables = await response.Content.ReadFromJsonAsync<List<NbpTable>>(cancellationToken);
            // A JSON body of null deserializes to null, and callers still get an empty list.
            return tables ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException
                                        or System.Text.Json.JsonException
                                   || ex is OperationCanceledException
                                        && !cancellationToken.IsCancellationRequested)
        {
            // Only transport, HTTP status and JSON failures, plus a cancellation the caller did
            // not request, such as a timeout, become the domain error. A cancellation from the
            // caller's own token propagates unchanged.
            _logger.LogWarning(ex, "Exchange rates of NBP ({From}–{To}) could not be read", from, to);
            throw new DomainException("exchange_rates_unavailable");
        }
    }
}
