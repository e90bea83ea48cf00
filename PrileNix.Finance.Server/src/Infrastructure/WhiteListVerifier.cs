using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// The VAT white list of the Ministry of Finance (https://wl-api.mf.gov.pl): whether a bank account
/// is assigned to a tax id (NIP) on a day. No authorisation. The address is the setting
/// <c>Finance:WhiteListUrl</c>, by default the real one.
/// </summary>
internal sealed class WhiteListVerifier(
    IHttpClientFactory http, TimeProvider clock, ILogger<WhiteListVerifier> logger, IConfiguration? configuration = null)
    : IBankAccountVerifier
{
    public const string HttpClientName = "finance.whitelist";

    private readonly string _baseUrl =
        (configuration?["Finance:WhiteListUrl"] is { Length: > 0 } url ? url : "https://wl-api.mf.gov.pl").TrimEnd('/');

    /// <summary>
    /// Asks <c>GET /api/check/nip/{nip}/bank-account/{account}?date=</c>; the list takes digits
    /// only, so spaces, dashes and a "PL" prefix are dropped. The amount is not part of the check.
    /// No answer (refused, unreachable, unreadable) gives null.
    /// </summary>
    public async Task<BankAccountVerification?> VerifyAsync(string taxId, string account, decimal amount, DateOnly date,
        CancellationToken cancellationToken)
    {
        try
        {
            using var client = http.CreateClient(HttpClientName);
            var answer = await client.GetFromJsonAsync<CheckAnswer>(string.Create(CultureInfo.InvariantCulture,
                $"{_baseUrl}/api/check/nip/{Digits(taxId)}/bank-account/{Digits(account)}?date={date:yyyy-MM-dd}"), cancellationToken);
            return answer?.Result is { RequestId: { } requestId } result
                ? new BankAccountVerification(result.AccountAssigned == "TAK", requestId, clock.GetUtcNow())
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "The VAT white list gave no answer for the account of {TaxId}", taxId);
            return null;
        }
    }

    private static string Digits(string value) => string.Concat(value.Where(char.IsAsciiDigit));

    private sealed record CheckAnswer([property: JsonPropertyName("result")] CheckResult? Result);

    private sealed record CheckResult(
        [property: JsonPropertyName("accountAssigned")] string? AccountAssigned,
        [property: JsonPropertyName("requestId")] string? RequestId);
}
